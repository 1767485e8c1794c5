/*
 * Exposes two commands for a view to bind: one sends an OpenSettingsMessage through the default
 * weak-reference messenger, and the other calls the base class's TryShutdown with 0.
 */
using System.Reactive;
using CommunityToolkit.Mvvm.Messaging;
using Comm.Net.Messages;
using ReactiveUI;


namespace Comm.Net.ViewModels
{
    public class AppViewModel : ViewModelBase
    {
        public ReactiveCommand<Unit, Unit> ExitCommand { get; set; }
        public ReactiveCommand<Unit, Unit> ShowConfigWindow{ get; set; }


        public AppViewModel() {
            ExitCommand = ReactiveCommand.Create(ExitApp);
            ShowConfigWindow = ReactiveCommand.Create(ShowSettingsWindow);
        }

        private void ShowSettingsWindow() {
            // The view model holds no window reference, so whichever recipient registered for
            // OpenSettingsMessage opens the settings window.
            WeakReferenceMessenger.Default.Send(new OpenSettingsMessage());
        }

        private void ExitApp() {
            ViewModelBase.TryShutdown(0);
        }
    }
}
