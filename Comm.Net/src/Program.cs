/*
 * Entry point of the desktop program: it sets up logging, loads configuration, MQTT settings,
 * devices and the cache folder into shared static state, then runs the Avalonia app until an
 * explicit shutdown and releases the GC timer and SDL afterwards.
 */
using System;
using System.IO;
using Alpha.Logging;
using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using Comm.Net.Configuration;
using MQTT.Client;

namespace Comm.Net
{
    public static class Program
    {
        /// <summary>
        /// args[2] is the call-argument file the web app writes (read by ArgumentParser).
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            LogHandler.SetupLogging(Globals.AppName, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), LogLevel.Information);
            try
            {
                ConfigLoader.Init();
                // Without DOTNET_ENVIRONMENT set, the Production configuration is loaded.
                ConfigLoader.LoadConfig(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? "Production");
                Globals.MqttConfiguration = new MqttConfigurationLoader().LoadMqttConfiguration();
                Utility.ConfigChecker.CheckConfig();
                Utility.Utility.InitializeDevices();
                // Cache files go in the folder of the configuration file, so this must follow
                // LoadConfig.
                Caches.BaseCache.Init(Path.GetDirectoryName(ConfigLoader.ConfigPath));
                var gcManager = new Services.GCManager();

                // Blocks until shutdown; OnExplicitShutdown keeps the program alive while the call
                // window is hidden.
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
                gcManager.StopGCTimer();
                Utility.Utility.QuitSDL();
            }
            catch (Exception ex)
            {
                // A fatal start-up or run error is logged, then rethrown; the finally still shuts
                // logging down.
                Log.Fatal("CommNet stopped", ex, nameof(Main));
                throw;
            }
            finally
            {
                LogHandler.Shutdown();
            }
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .UseReactiveUI();
    }
}
