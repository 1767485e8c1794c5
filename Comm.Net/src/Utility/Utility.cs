/*
 * Small static helpers for opening links, normalising call status text and starting SDL and
 * FFmpeg.
 */
using Alpha.Logging;
using Comm.Net.Configuration;
using SIPSorceryMedia.SDL2;
using System;
using System.Diagnostics;

namespace Comm.Net.Utility
{
    public class Utility
    {
        public static void OpenUrl(string url)
        {
            // UseShellExecute lets the operating system open the URL with its default handler.
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo()
                {
                    UseShellExecute = true,
                    FileName = url
                }
            };

            process.Start();
        }

        /// <summary>
        /// Case-insensitive mapping in which "Waiting" becomes "Connecting", the three known
        /// statuses come back in proper case, and any other text is returned unchanged. A null
        /// status throws at ToLower.
        /// </summary>
        public static String GetStatusInProperCase(string status)
        {
            if (status.ToLower() == "Waiting".ToLower()) return "Connecting";
            else if (status.ToLower() == "Ringing".ToLower()) return "Ringing";
            else if (status.ToLower() == "Connecting".ToLower()) return "Connecting";
            else if (status.ToLower() == "Connected".ToLower()) return "Connected";
            else return status;

        }

        /// <summary>
        /// Failures are logged rather than rethrown; a failed quit is logged as an error, while a
        /// failed init is logged only as information.
        /// </summary>
        public static void QuitSDL()
        {
            try
            {
                SDL2Helper.QuitSDL();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, "QuitSDL");
            }
        }

        public static void InitSDL()
        {
            try
            {
                SDL2Helper.InitSDL();
            }
            catch (Exception ex)
            {
                Log.Information(ex.Message, "InitSDL");
            }
        }

        /// <summary>
        /// "Initialized SDL" is logged even when InitSDL swallowed an exception, and FFmpeg loads
        /// with a freshly read config file.
        /// </summary>
        public static void InitializeDevices()
        {
            InitSDL();
            Log.Information("Initialized SDL", "InitializeDevices");
            FFmpegLibraryLoader.LoadFFmpegLib(ConfigLoader.LoadConfigFile());
        }
    }
}
