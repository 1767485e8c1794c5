/*
 * Reactive holder for IsOwner, where ReactiveUI raises change notification only when the value
 * differs.
 */
using ReactiveUI;

namespace Comm.Net.Models
{
    public class CallInfo : ReactiveObject
    {
        private bool _isOwner;

        public bool IsOwner
        {
            get => _isOwner;
            set => this.RaiseAndSetIfChanged(ref _isOwner, value);
        }
    }
}
