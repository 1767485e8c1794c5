/*
 * Selectable device entry for binding, where Name and IsSelected both go through ReactiveUI's
 * RaiseAndSetIfChanged, so views are notified only when a value really changes.
 */
using DynamicData;
using ReactiveUI;

namespace Comm.Net.Models
{
    public class DeviceInfo : ReactiveObject
    {
        private string _name;
        private bool _isSelected;
        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }


        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }
    }
}
