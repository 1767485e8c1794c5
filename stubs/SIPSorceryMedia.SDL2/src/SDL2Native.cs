// Stand-in for the SIPSorceryMedia.SDL2 package (not served): the P/Invoke declarations of Debian's
// SDL2 (libSDL2-2.0.so.0) that the stand-in and ManagedBass's stand-in use.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: InternalsVisibleTo("ManagedBass")]

namespace SIPSorceryMedia.SDL2
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct SDL_AudioSpec
    {
        public int freq;
        public ushort format;
        public byte channels;
        public byte silence;
        public ushort samples;
        public ushort padding;
        public uint size;
        public IntPtr callback;
        public IntPtr userdata;
    }

    internal static class SDL2Native
    {
        private const string Lib = "libSDL2-2.0.so.0";
        public const uint SDL_INIT_TIMER = 0x00000001;
        public const uint SDL_INIT_AUDIO = 0x00000010;
        public const ushort AUDIO_S16SYS = 0x8010;

        [DllImport(Lib)] public static extern int SDL_Init(uint flags);
        [DllImport(Lib)] public static extern void SDL_Quit();
        [DllImport(Lib)] public static extern int SDL_InitSubSystem(uint flags);
        [DllImport(Lib)] private static extern IntPtr SDL_GetError();
        [DllImport(Lib)] public static extern int SDL_GetNumAudioDevices(int iscapture);
        [DllImport(Lib)] private static extern IntPtr SDL_GetAudioDeviceName(int index, int iscapture);
        [DllImport(Lib)] public static extern int SDL_GetDefaultAudioInfo(out IntPtr name, out SDL_AudioSpec spec, int iscapture);
        [DllImport(Lib)] public static extern void SDL_free(IntPtr mem);
        [DllImport(Lib)] public static extern uint SDL_OpenAudioDevice([MarshalAs(UnmanagedType.LPUTF8Str)] string device, int iscapture, ref SDL_AudioSpec desired, out SDL_AudioSpec obtained, int allowed_changes);
        [DllImport(Lib)] public static extern void SDL_PauseAudioDevice(uint dev, int pause_on);
        [DllImport(Lib)] public static extern int SDL_QueueAudio(uint dev, byte[] data, uint len);
        [DllImport(Lib)] public static extern uint SDL_DequeueAudio(uint dev, byte[] data, uint len);
        [DllImport(Lib)] public static extern uint SDL_GetQueuedAudioSize(uint dev);
        [DllImport(Lib)] public static extern void SDL_ClearQueuedAudio(uint dev);
        [DllImport(Lib)] public static extern void SDL_CloseAudioDevice(uint dev);
        [DllImport(Lib)] public static extern IntPtr SDL_RWFromFile([MarshalAs(UnmanagedType.LPUTF8Str)] string file, string mode);
        [DllImport(Lib)] public static extern IntPtr SDL_LoadWAV_RW(IntPtr src, int freesrc, out SDL_AudioSpec spec, out IntPtr audio_buf, out uint audio_len);
        [DllImport(Lib)] public static extern void SDL_FreeWAV(IntPtr audio_buf);
        [DllImport(Lib)] public static extern IntPtr SDL_NewAudioStream(ushort src_format, byte src_channels, int src_rate, ushort dst_format, byte dst_channels, int dst_rate);
        [DllImport(Lib)] public static extern int SDL_AudioStreamPut(IntPtr stream, IntPtr buf, int len);
        [DllImport(Lib)] public static extern int SDL_AudioStreamFlush(IntPtr stream);
        [DllImport(Lib)] public static extern int SDL_AudioStreamAvailable(IntPtr stream);
        [DllImport(Lib)] public static extern int SDL_AudioStreamGet(IntPtr stream, byte[] buf, int len);
        [DllImport(Lib)] public static extern void SDL_FreeAudioStream(IntPtr stream);

        public static string GetError() => Marshal.PtrToStringUTF8(SDL_GetError());

        public static string GetAudioDeviceName(int index, bool capture) => Marshal.PtrToStringUTF8(SDL_GetAudioDeviceName(index, capture ? 1 : 0));

        /// <summary>
        /// Opens a device by its SDL name (null: the default one) for 16-bit samples at the given
        /// rate and channels; SDL converts to what the device takes. Returns 0 when it cannot be opened.
        /// </summary>
        public static uint OpenS16(string name, bool capture, int freq, byte channels, ushort samples, out SDL_AudioSpec obtained)
        {
            var desired = new SDL_AudioSpec { freq = freq, format = AUDIO_S16SYS, channels = channels, samples = samples };
            return SDL_OpenAudioDevice(name, capture ? 1 : 0, ref desired, out obtained, 0);
        }
    }
}
