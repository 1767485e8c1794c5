/*
 * Shuts down an Avalonia application only when its lifetime is a classic desktop one; any other
 * lifetime makes both methods return false.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace Extensions
{
    public static class ApplicationExtension
    {
        public static bool TryShutdown(this Application application, int exitCode = 0)
        {
            if (application.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                return desktop.TryShutdown(exitCode);
            }

            return false;
        }

        /// <summary>
        /// Passes no exit code; true only means a desktop lifetime was found and asked to shut
        /// down.
        /// </summary>
        public static bool Shutdown(this Application application)
        {
            if (application.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
                return true;
            }

            return false;
        }
    }

}
