// Stand-in for the ManagedBass package (not served; BASS itself is not in Debian): the Bass calls of
// CommNet's AudioPlayer. WAV files are decoded and converted by SDL2 and mixed into the SDL2 output
// device opened by Init; device numbers 1..n are SDL2's playback devices, -1 the default one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SIPSorceryMedia.SDL2;

namespace ManagedBass
{
    public enum PlaybackState { Stopped, Playing, Stalled, Paused }

    public enum DeviceInitFlags { Default }

    public enum BassFlags { Default }

    public enum SyncFlags { End }

    public enum ChannelAttribute { Volume }

    /// <summary>
    /// The members here take consecutive values from zero, unlike ManagedBass, whose Errors values
    /// are the BASS error codes.
    /// </summary>
    public enum Errors { OK, Init, Already, Device, Handle, FileOpen, FileFormat, NotAvailable }

    public delegate void SyncProcedure(int Handle, int Channel, int Data, IntPtr User);

    public struct DeviceInfo
    {
        internal DeviceInfo(string name, bool isEnabled)
        {
            Name = name;
            IsEnabled = isEnabled;
        }

        public string Name { get; }
        public bool IsEnabled { get; }
    }

    public static class Bass
    {
        private const int Channels = 2;
        private const int AheadMs = 100;

        private class Stream
        {
            public short[] Pcm;
            public int Position;
            public float Volume = 1f;
            public PlaybackState State = PlaybackState.Stopped;
            public long EndMark = -1;
            public readonly List<(int Sync, SyncProcedure Proc, IntPtr User)> EndSyncs = new();
        }

        private static readonly object _lock = new();
        private static readonly Dictionary<int, Stream> _streams = new();
        private static int _nextHandle = 1;
        private static uint _device;
        private static int _frequency;
        private static long _queuedTotal;
        private static Timer _feeder;

        /// <summary>
        /// This stub keeps one value shared by every thread, unlike BASS, which keeps its error
        /// code per thread.
        /// </summary>
        public static Errors LastError { get; private set; }

        /// <summary>
        /// Flags, Win and ClsID are ignored here.
        /// </summary>
        public static bool Init(int Device = -1, int Frequency = 44100, DeviceInitFlags Flags = DeviceInitFlags.Default, IntPtr Win = default, IntPtr ClsID = default)
        {
            lock (_lock)
            {
                if (_device != 0)
                    return Fail(Errors.Already);
                if (!EnsureAudio())
                    return Fail(Errors.Init);
                string name = null;
                if (Device != -1)
                {
                    var names = SDL2Helper.GetAudioPlaybackDevices();
                    // Device 0 fails with Errors.Device here, unlike BASS, where device 0 is the
                    // no-sound device.
                    if (Device < 1 || Device > names.Count)
                        return Fail(Errors.Device);
                    name = names[Device - 1];
                }
                _device = SDL2Native.OpenS16(name, false, Frequency, Channels, 1024, out _);
                if (_device == 0)
                    return Fail(Errors.Device);
                _frequency = Frequency;
                _queuedTotal = 0;
                _feeder = new Timer(Feed, null, 0, 20);
                LastError = Errors.OK;
                return true;
            }
        }

        public static bool Free()
        {
            lock (_lock)
            {
                if (_device == 0)
                    return Fail(Errors.Init);
                _feeder.Dispose();
                SDL2Native.SDL_CloseAudioDevice(_device);
                _device = 0;
                _streams.Clear();
                LastError = Errors.OK;
                return true;
            }
        }

        public static bool GetDeviceInfo(int Device, out DeviceInfo Info)
        {
            lock (_lock)
            {
                Info = default;
                var names = EnsureAudio() ? SDL2Helper.GetAudioPlaybackDevices() : new List<string>();
                // Device 0 fails here, and every listed device reports IsEnabled as true, whereas
                // BASS lists device 0 as its no-sound device.
                if (Device < 1 || Device > names.Count)
                    return Fail(Errors.Device);
                Info = new DeviceInfo(names[Device - 1], true);
                return true;
            }
        }

        /// <summary>
        /// Decodes the whole WAV file and converts it to the output's 16-bit stereo at its rate.
        /// </summary>
        public static int CreateStream(string File, long Offset = 0, long Length = 0, BassFlags Flags = BassFlags.Default)
        {
            lock (_lock)
            {
                // Offset, Length and Flags are ignored here, and only files that SDL2 loads as WAV
                // open, whereas ManagedBass also opens other formats such as MP3 and OGG.
                if (_device == 0)
                    return FailHandle(Errors.Init);
                IntPtr rw = SDL2Native.SDL_RWFromFile(File, "rb");
                if (rw == IntPtr.Zero)
                    return FailHandle(Errors.FileOpen);
                if (SDL2Native.SDL_LoadWAV_RW(rw, 1, out var spec, out IntPtr buffer, out uint length) == IntPtr.Zero)
                    return FailHandle(Errors.FileFormat);
                byte[] converted;
                IntPtr cvt = SDL2Native.SDL_NewAudioStream(spec.format, spec.channels, spec.freq, SDL2Native.AUDIO_S16SYS, Channels, _frequency);
                try
                {
                    SDL2Native.SDL_AudioStreamPut(cvt, buffer, (int)length);
                    SDL2Native.SDL_AudioStreamFlush(cvt);
                    converted = new byte[SDL2Native.SDL_AudioStreamAvailable(cvt)];
                    SDL2Native.SDL_AudioStreamGet(cvt, converted, converted.Length);
                }
                finally
                {
                    SDL2Native.SDL_FreeAudioStream(cvt);
                    SDL2Native.SDL_FreeWAV(buffer);
                }
                var pcm = new short[converted.Length / 2];
                Buffer.BlockCopy(converted, 0, pcm, 0, pcm.Length * 2);
                int handle = _nextHandle++;
                _streams[handle] = new Stream { Pcm = pcm };
                LastError = Errors.OK;
                return handle;
            }
        }

        /// <summary>
        /// Type and Parameter are ignored, so every sync set here runs when the stream ends.
        /// </summary>
        public static int ChannelSetSync(int Handle, SyncFlags Type, long Parameter, SyncProcedure Procedure, IntPtr User = default)
        {
            lock (_lock)
            {
                if (!_streams.TryGetValue(Handle, out var stream))
                    return FailHandle(Errors.Handle);
                int sync = _nextHandle++;
                stream.EndSyncs.Add((sync, Procedure, User));
                return sync;
            }
        }

        public static bool ChannelPlay(int Handle, bool Restart = false)
        {
            lock (_lock)
            {
                if (!_streams.TryGetValue(Handle, out var stream))
                    return Fail(Errors.Handle);
                if (Restart || stream.Position >= stream.Pcm.Length)
                    stream.Position = 0;
                stream.EndMark = stream.Pcm.Length == 0 ? _queuedTotal : -1;
                stream.State = PlaybackState.Playing;
                return true;
            }
        }

        public static bool ChannelStop(int Handle)
        {
            lock (_lock)
            {
                if (!_streams.TryGetValue(Handle, out var stream))
                    return Fail(Errors.Handle);
                stream.State = PlaybackState.Stopped;
                return true;
            }
        }

        public static PlaybackState ChannelIsActive(int Handle)
        {
            lock (_lock)
                return _streams.TryGetValue(Handle, out var stream) ? stream.State : PlaybackState.Stopped;
        }

        public static bool StreamFree(int Handle)
        {
            lock (_lock)
                return _streams.Remove(Handle) || Fail(Errors.Handle);
        }

        /// <summary>
        /// Attribute is ignored here, so every call sets the volume.
        /// </summary>
        public static bool ChannelSetAttribute(int Handle, ChannelAttribute Attribute, float Value)
        {
            lock (_lock)
            {
                if (!_streams.TryGetValue(Handle, out var stream))
                    return Fail(Errors.Handle);
                stream.Volume = Value;
                return true;
            }
        }

        private static bool Fail(Errors error)
        {
            LastError = error;
            return false;
        }

        private static int FailHandle(Errors error)
        {
            LastError = error;
            return 0;
        }

        /// <summary>SDL counts these; it is cheap once audio runs, and brings it back after a QuitSDL.</summary>
        private static bool EnsureAudio() => SDL2Native.SDL_InitSubSystem(SDL2Native.SDL_INIT_AUDIO) == 0;

        /// <summary>
        /// Keeps about AheadMs of mixed sound queued on the device. A stream has ended once the
        /// device has taken all bytes queued up to its last sample; its End syncs then run on the
        /// thread pool, so they may call Free.
        /// </summary>
        private static void Feed(object state)
        {
            var ended = new List<(int Handle, Stream Stream)>();
            lock (_lock)
            {
                if (_device == 0)
                    return;
                uint queued = SDL2Native.SDL_GetQueuedAudioSize(_device);
                long consumed = _queuedTotal - queued;
                foreach (var pair in _streams.Where(p => p.Value.State == PlaybackState.Playing && p.Value.EndMark >= 0 && consumed >= p.Value.EndMark))
                {
                    pair.Value.State = PlaybackState.Stopped;
                    ended.Add((pair.Key, pair.Value));
                }

                int bytes = (_frequency * Channels * 2 * AheadMs / 1000 - (int)queued) & ~3;
                var playing = _streams.Values.Where(s => s.State == PlaybackState.Playing && s.Position < s.Pcm.Length).ToList();
                if (bytes > 0 && playing.Count > 0)
                {
                    var mix = new int[bytes / 2];
                    foreach (var s in playing)
                    {
                        int n = Math.Min(mix.Length, s.Pcm.Length - s.Position);
                        for (int i = 0; i < n; i++)
                            mix[i] += (int)(s.Pcm[s.Position + i] * s.Volume);
                        s.Position += n;
                    }
                    var data = new byte[bytes];
                    for (int i = 0; i < mix.Length; i++)
                    {
                        short v = (short)Math.Clamp(mix[i], short.MinValue, short.MaxValue);
                        data[2 * i] = (byte)v;
                        data[2 * i + 1] = (byte)(v >> 8);
                    }
                    SDL2Native.SDL_QueueAudio(_device, data, (uint)bytes);
                    // The device starts once there is sound, so no silence is buffered ahead of it.
                    SDL2Native.SDL_PauseAudioDevice(_device, 0);
                    _queuedTotal += bytes;
                    foreach (var s in playing.Where(s => s.Position >= s.Pcm.Length))
                        s.EndMark = _queuedTotal;
                }
            }
            foreach (var (handle, stream) in ended)
                foreach (var sync in stream.EndSyncs)
                    ThreadPool.QueueUserWorkItem(_ => sync.Proc(sync.Sync, handle, 0, sync.User));
        }
    }
}
