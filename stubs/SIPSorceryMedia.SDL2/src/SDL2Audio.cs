// Stand-in for the SIPSorceryMedia.SDL2 package (not served): an audio source (capture) and an audio
// end point (playback) on a named SDL2 device, 16-bit mono at 48 kHz. The source reads what the device
// captures in 20 ms frames and raises it; the end point plays what it is given.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SIPSorceryMedia.SDL2
{
    public class SDL2AudioSource
    {
        public const int SampleRate = 48000;
        private const int FrameMs = 20;
        private readonly SDL2AudioDevice _device;
        private Timer _reader;

        /// <summary>Raised when the device cannot be opened, with SDL's message.</summary>
        public event Action<string> OnAudioSourceError;

        /// <summary>Raised for each 20 ms frame captured, with its duration in milliseconds.</summary>
        public event Action<uint, short[]> OnAudioSourceRawSample;

        public SDL2AudioSource(string audioInDeviceName)
        {
            _device = new SDL2AudioDevice(audioInDeviceName, true);
        }

        public Task StartAudio()
        {
            string error = _device.Start();
            if (error != null)
                OnAudioSourceError?.Invoke(error);
            else
                _reader ??= new Timer(ReadFrames, null, FrameMs, FrameMs);
            return Task.CompletedTask;
        }

        public Task CloseAudio()
        {
            _reader?.Dispose();
            _reader = null;
            _device.Close();
            return Task.CompletedTask;
        }

        private void ReadFrames(object state)
        {
            var frame = new byte[SampleRate * FrameMs / 1000 * 2];
            while (_device.Dequeue(frame))
            {
                var sample = new short[frame.Length / 2];
                Buffer.BlockCopy(frame, 0, sample, 0, frame.Length);
                OnAudioSourceRawSample?.Invoke(FrameMs, sample);
            }
        }
    }

    public class SDL2AudioEndPoint
    {
        private readonly SDL2AudioDevice _device;

        /// <summary>Raised when the device cannot be opened, with SDL's message.</summary>
        public event Action<string> OnAudioSinkError;

        public SDL2AudioEndPoint(string audioOutDeviceName)
        {
            _device = new SDL2AudioDevice(audioOutDeviceName, false);
        }

        public Task StartAudioSink()
        {
            string error = _device.Start();
            if (error != null)
                OnAudioSinkError?.Invoke(error);
            return Task.CompletedTask;
        }

        public Task CloseAudioSink()
        {
            _device.Close();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// One SDL2 audio device, opened by name on Start and unpaused; SDL refuses a name it does not list.
    /// </summary>
    internal class SDL2AudioDevice
    {
        private readonly string _name;
        private readonly bool _capture;
        private readonly object _lock = new object();
        private uint _id;

        public SDL2AudioDevice(string name, bool capture)
        {
            _name = name;
            _capture = capture;
        }

        /// <summary>Returns null when the device runs, else why it could not be opened.</summary>
        public string Start()
        {
            lock (_lock)
            {
                if (_id == 0)
                {
                    if (SDL2Native.SDL_InitSubSystem(SDL2Native.SDL_INIT_AUDIO) < 0)
                        return $"SDL audio could not be initialised: {SDL2Native.GetError()}";
                    _id = SDL2Native.OpenS16(_name, _capture, SDL2AudioSource.SampleRate, 1, 960, out _);
                    if (_id == 0)
                        return $"Audio device '{_name}' could not be opened: {SDL2Native.GetError()}";
                }
                SDL2Native.SDL_PauseAudioDevice(_id, 0);
                return null;
            }
        }

        /// <summary>Fills the buffer from what was captured; false when not that much is there.</summary>
        public bool Dequeue(byte[] buffer)
        {
            lock (_lock)
                return _id != 0 && SDL2Native.SDL_GetQueuedAudioSize(_id) >= buffer.Length
                    && SDL2Native.SDL_DequeueAudio(_id, buffer, (uint)buffer.Length) == buffer.Length;
        }

        public void Close()
        {
            lock (_lock)
            {
                if (_id != 0)
                    SDL2Native.SDL_CloseAudioDevice(_id);
                _id = 0;
            }
        }
    }
}
