/*
 * Finds the FFmpeg native library folder for the current operating system and initialises FFmpeg
 * from it, with trace-level console logging.
 */
using Alpha.Logging;
using Comm.Net.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SIPSorceryMedia.FFmpeg;
using System;
using System.Diagnostics;
using System.IO;

namespace Comm.Net.Utility
{
    public class FFmpegLibraryLoader
    {
        /// <summary>
        /// Any exception is logged and swallowed. If the folder does not exist, FFmpeg is not
        /// initialised and nothing is logged.
        /// </summary>
        public static void LoadFFmpegLib(Config config)
        {
            try
            {
                string ffmpegLibPath = GetFfmpegPath(config);
                // A console logger factory at Trace level is created and its "FFMPEG Log" logger
                // is handed to FFmpegInit.
                var loggerFactory = LoggerFactory.Create(builder =>
                {
                    builder.AddSimpleConsole().SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
                });
                if (Directory.Exists(ffmpegLibPath))
                {
                    Log.Information("FFmpeg Lib Path: " + ffmpegLibPath, "LoadFFmpegLib");
                    FFmpegInit.Initialise(FfmpegLogLevelEnum.TRACE, ffmpegLibPath, loggerFactory.CreateLogger("FFMPEG Log"));
                    Log.Information("Initialized FFmpeg Lib in " + ffmpegLibPath, "LoadFFmpegLib");
                }
            }
            catch (Exception ex)
            {
                Log.Information("Exception occured during ffmpeg initialization: " + ex.ToString(), "LoadFFmpegLib");
            }
        }

        /// <summary>
        /// On macOS the path is the assembly folder plus ffmpeg/lib, for example /app gives
        /// /app/ffmpeg/lib. On Linux it comes only from config.Ffmpeg.LinuxPath, and on any other
        /// platform it is the assembly folder plus ffmpeg.
        /// </summary>
        public static string GetFfmpegPath(Config config)
        {
            if (OperatingSystem.IsMacOS())
            {
                var baseDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                return Path.Combine(baseDirectory, "ffmpeg", "lib");
            }
            else if (OperatingSystem.IsLinux())
            {
                return config.Ffmpeg.LinuxPath;
            }
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string basePath = Path.GetDirectoryName(path);
            return Path.Combine(basePath, "ffmpeg");
        }
    }
}
