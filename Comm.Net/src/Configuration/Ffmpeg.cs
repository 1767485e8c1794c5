/*
 * Library folder paths for FFmpeg on Linux and macOS.
 */
namespace Comm.Net.Configuration
{
    public class Ffmpeg
    {
        public string LinuxPath { get; set; }
        public string MacPath { get; set; }
    }
}
