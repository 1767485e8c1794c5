namespace Alpha.Logging
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Serilog;
    using Serilog.Core;
    using Serilog.Events;

    /// <summary>
    /// Container class for alpha logging.
    /// </summary>
    public sealed class LogHandler
    {
        /// <summary>
        /// Gets the application name of the logging instance.
        /// </summary>
        public static string AppName { get; private set; }

        /// <summary>
        /// Gets the log file location.
        /// </summary>
        public static string LogLocation { get; private set; }

        /// <summary>
        /// Attach and configure the loggers.
        /// <br />
        /// <see cref="https://serilog.net/" />
        /// </summary>
        /// <param name="appName">The Application name used for file names.</param>
        /// <param name="rootLogLocation">The root log location.</param>
        /// <param name="minimumLevel">The minimum log level for the logs.</param>
        public static void SetupLogging(string appName, string rootLogLocation, LogLevel minimumLevel)
        {
            // The trimmed name is kept so the folder and file names built from it carry no leading
            // or trailing spaces; a null name throws here, before the try block.
            AppName = appName.Trim();
            // Each application gets its own folder under the root, for example root "C:\logs" and
            // name "My App" give "C:\logs\My App".
            LogLocation = Path.Combine(rootLogLocation, AppName);
            try
            {
                // The file path ends in "_.log" because daily rolling inserts the date before the
                // extension, giving names such as "my_app_20240105.log"; only 31 daily files are
                // retained.
                var loggerConfiguration = new LoggerConfiguration()
                    .MinimumLevel
                    .ControlledBy(GetLevelSwitch(minimumLevel))
                    .WriteTo
                    .File(GetLogFilePath(), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {CallerContext} {Message:lj}{NewLine}{Exception}", rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31);
                // Console and debugger output are added only when a debugger is attached at setup
                // time, so a release run writes to the file alone.
                if (Debugger.IsAttached)
                {
                    loggerConfiguration
                        .WriteTo
                        .Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                        .WriteTo
                        .Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
                }

                // Replacing the global logger is what makes the Log wrapper methods write
                // anywhere; if configuration fails, the previous logger stays in place.
                Serilog.Log.Logger = loggerConfiguration.CreateLogger();
            }
            catch (Exception ex)
            {
                // Failures are written to the console because the file logger may be the very
                // thing that could not be created.
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Call when the application is closing down.
        /// </summary>
        public static void Shutdown()
        {
            // Flushing first releases the current file before any deletion is attempted.
            Serilog.Log.CloseAndFlush();
            DeleteOldLogFile();
        }

        /// <summary>
        /// Deletes the old log file.
        /// <br />
        /// <see cref="https://github.com/serilog/serilog-sinks-file/issues/131" />
        /// </summary>
        private static void DeleteOldLogFile()
        {
            // Only the single file dated exactly seven days before today is removed, so files from
            // days missed between shutdowns remain.
            var previousDate = DateTime.Today.AddDays(-7).Date;
            // The date is formatted as yyyyMMdd to match the rolling file name, for example the
            // 5th of January 2024 becomes "20240105".
            var fileDate = $"{previousDate.Year:d4}{previousDate.Month:d2}{previousDate.Day:d2}";
            var logFilePath = Path.Combine(LogLocation, GetLogFileName() + "_" + fileDate + ".log");
            if (File.Exists(logFilePath))
                File.Delete(logFilePath);
        }

        /// <summary>
        /// Get a log file name.
        /// </summary>
        /// <returns>Returns the log file name.</returns>
        public static string GetLogFileName()
        {
            // Lower case with underscores for spaces, so "My App" becomes "my_app"; this must
            // match the name used by the file sink for deletion to find the file.
            return AppName.ToLower().Replace(' ', '_');
        }

        /// <summary>
        /// Gets the log file path for propagating the file logger.
        /// </summary>
        /// <returns>Returns the file path.</returns>
        public static string GetLogFilePath()
        {
            return Path.Combine(LogLocation, GetLogFileName() + "_.log");
        }

        /// <summary>
        /// Unknown enum values fall back to Verbose, so an out-of-range level logs everything
        /// rather than nothing.
        /// </summary>
        private static LoggingLevelSwitch GetLevelSwitch(LogLevel logLevel)
        {
            var loggingLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
            switch (logLevel)
            {
                case LogLevel.Verbose:
                    loggingLevelSwitch.MinimumLevel = LogEventLevel.Verbose;
                    break;
                case LogLevel.Debug:
                    loggingLevelSwitch.MinimumLevel = LogEventLevel.Debug;
                    break;
                case LogLevel.Information:
                    loggingLevelSwitch.MinimumLevel = LogEventLevel.Information;
                    break;
                case LogLevel.Warning:
                    loggingLevelSwitch.MinimumLevel = LogEventLevel.Warning;
                    break;
                case LogLevel.Error:
                    loggingLevelSwitch.MinimumLevel = LogEventLevel.Error;
                    break;
                case LogLevel.Fatal:
                    loggingLevelSwitch.MinimumLevel = LogEventLevel.Fatal;
                    break;
                default:
                    loggingLevelSwitch.MinimumLevel = LogEventLevel.Verbose;
                    break;
            }


            return loggingLevelSwitch;
        }
    }
}
