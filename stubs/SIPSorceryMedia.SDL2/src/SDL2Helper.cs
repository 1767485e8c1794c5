// Stand-in for the SIPSorceryMedia.SDL2 package (not served): SDL start-up and the audio device
// lists, handed on to Debian's SDL2.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SIPSorceryMedia.SDL2
{
    public static class SDL2Helper
    {
        public static void InitSDL(uint flags = SDL2Native.SDL_INIT_AUDIO | SDL2Native.SDL_INIT_TIMER)
        {
            if (SDL2Native.SDL_Init(flags) < 0)
                throw new ApplicationException($"SDL init failed: {SDL2Native.GetError()}");
        }

        public static void QuitSDL() => SDL2Native.SDL_Quit();

        /// <summary>
        /// Names of the capture devices; empty while SDL's audio is not initialised.
        /// </summary>
        public static List<string> GetAudioRecordingDevices() => GetAudioDevices(true);

        public static List<string> GetAudioPlaybackDevices() => GetAudioDevices(false);

        /// <summary>
        /// The name of the device SDL opens when none is named (the system's default), or null.
        /// </summary>
        public static string GetDefaultAudioDevice(bool isCapture)
        {
            if (SDL2Native.SDL_GetDefaultAudioInfo(out IntPtr name, out _, isCapture ? 1 : 0) != 0)
                return null;
            string result = Marshal.PtrToStringUTF8(name);
            SDL2Native.SDL_free(name);
            return result;
        }

        private static List<string> GetAudioDevices(bool capture)
        {
            var names = new List<string>();
            int count = SDL2Native.SDL_GetNumAudioDevices(capture ? 1 : 0);
            for (int i = 0; i < count; i++)
            {
                string name = SDL2Native.GetAudioDeviceName(i, capture);
                if (name != null)
                    names.Add(name);
            }
            return names;
        }
    }
}
