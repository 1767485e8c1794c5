using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Comm.Net.ViewModels;

namespace Comm.Net
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// The tray icon binds to the AppViewModel (Settings, Exit); the call view model starts the
        /// TCP server and MQTT, and its window stays hidden until a call starts or arrives.
        /// </summary>
        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                DataContext = new AppViewModel { Title = Globals.AppName };
                ViewModelBase.ShowAudioCallWindow(desktop.Args, new AudioCallViewModel(desktop.Args));
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
