// Stand-in for the SIPSorceryMedia.FFmpeg package (not served): video sources that raise generated BGR24
// frames (Stride = Width * 3) at their frame rate while started, and the sink that hands decoded frames on.
// There is no VP8/VP9 encoder here: the "encoded" samples are the stand-in's own run-length coding of the
// BGR24 frame (StandInCodec), which FFmpegVideoEndPoint decodes again.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.FFmpeg
{
    /// <summary>
    /// A started source raises OnVideoSourceRawSampleFaster every 1/frame-rate seconds, and, once a format
    /// was set, OnVideoSourceEncodedSample. The parameterless form is the placeholder ("virtual avatar").
    /// </summary>
    public class FFmpegVideoSource
    {
        private readonly object _sync = new object();
        private readonly int _width, _height, _frameRate;
        private readonly byte[][] _frames = new byte[2][];
        private List<VideoFormat> _formats = StandInCodec.Formats.ToList();
        private VideoFormat _format;
        private CancellationTokenSource _cts;
        private Task _loop;
        private volatile bool _paused;
        private long _frameCount;
        private int _raisingThread;

        public bool IsScreenShare { get; set; }

        public event EncodedSampleDelegate OnVideoSourceEncodedSample;
        public event RawVideoSampleFasterDelegate OnVideoSourceRawSampleFaster;

        public FFmpegVideoSource() : this(320, 240, 10) { }

        protected FFmpegVideoSource(int width, int height, int frameRate)
        {
            _width = Math.Max(2, width);
            _height = Math.Max(2, height);
            _frameRate = Math.Clamp(frameRate, 1, 60);
        }

        public void RestrictFormats(Func<VideoFormat, bool> filter) => _formats = _formats.Where(filter).ToList();

        public List<VideoFormat> GetVideoSourceFormats() => _formats.ToList();

        public void SetVideoSourceFormat(VideoFormat videoFormat) => _format = videoFormat;

        public Task StartVideo()
        {
            lock (_sync)
            {
                if (_loop != null) return Task.CompletedTask;
                Open();
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                _loop = Task.Run(() => RunAsync(token));
            }
            FFmpegInit.Logger?.LogDebug("{Source} started, {Width}x{Height} at {Rate} fps.", GetType().Name, _width, _height, _frameRate);
            return Task.CompletedTask;
        }

        public Task Pause()
        {
            _paused = true;
            return Task.CompletedTask;
        }

        public Task ResumeVideo()
        {
            _paused = false;
            return Task.CompletedTask;
        }

        public Task CloseVideo() => Close();

        /// <summary>Stops the frames; once it returns no further frame is raised and the device is free.</summary>
        public async Task Close()
        {
            Task loop;
            lock (_sync)
            {
                loop = _loop;
                if (loop == null) return;
                _cts.Cancel();
                _loop = null;
            }
            // A frame handler that closes the source cannot wait for its own frame to end.
            if (_raisingThread != Environment.CurrentManagedThreadId)
            {
                try { await loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
            }
            Release();
        }

        /// <summary>Opens the device the source reads; throws when it cannot be opened.</summary>
        protected virtual void Open() { }

        protected virtual void Release() { }

        /// <summary>Paints frame number <paramref name="n"/> (BGR24, rows of width * 3 bytes): a grey disc on dark grey.</summary>
        protected virtual void Paint(byte[] frame, int width, int height, long n)
        {
            int cx = width / 2, cy = height / 2, r = Math.Min(width, height) / 4;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte v = (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r ? (byte)160 : (byte)64;
                    int i = (y * width + x) * 3;
                    frame[i] = frame[i + 1] = frame[i + 2] = v;
                }
            }
        }

        private async Task RunAsync(CancellationToken token)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(1000.0 / _frameRate));
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                if (_paused) continue;
                try
                {
                    _raisingThread = Environment.CurrentManagedThreadId;
                    RaiseFrame();
                }
                catch (Exception ex)
                {
                    FFmpegInit.Logger?.LogWarning("A video frame handler failed: {Error}", ex.Message);
                }
                finally
                {
                    _raisingThread = 0;
                }
            }
        }

        private void RaiseFrame()
        {
            // Two pinned buffers in turn, so a handler that draws a frame later (on the UI thread)
            // is not overwritten by the next one.
            var frame = _frames[_frameCount % 2] ??= GC.AllocateArray<byte>(_width * _height * 3, pinned: true);
            Paint(frame, _width, _height, _frameCount++);
            var rawImage = new RawImage
            {
                Width = _width,
                Height = _height,
                Stride = _width * 3,
                PixelFormat = VideoPixelFormatsEnum.Bgr,
                Sample = Marshal.UnsafeAddrOfPinnedArrayElement(frame, 0)
            };
            OnVideoSourceRawSampleFaster?.Invoke((uint)(1000 / _frameRate), rawImage);

            var encoded = OnVideoSourceEncodedSample;
            if (encoded != null && _format.Codec != VideoCodecsEnum.Unknown)
                encoded((uint)(90000 / _frameRate), StandInCodec.Encode(frame, _width, _height));
        }
    }

    /// <summary>The stand-in camera: 640x480 colour bars with a grey band moving down, 30 frames a second.</summary>
    public class FFmpegCameraSource : FFmpegVideoSource
    {
        private static readonly byte[][] Bars =
        {
            new byte[] { 255, 255, 255 }, new byte[] { 0, 255, 255 }, new byte[] { 255, 255, 0 }, new byte[] { 0, 255, 0 },
            new byte[] { 255, 0, 255 }, new byte[] { 0, 0, 255 }, new byte[] { 255, 0, 0 }, new byte[] { 0, 0, 0 }
        };

        private readonly string _path;
        private bool _holdsDevice;

        public FFmpegCameraSource(string path) : base(640, 480, 30)
        {
            _path = path;
        }

        protected override void Open()
        {
            Helper.OpenCamera(_path);
            _holdsDevice = true;
        }

        protected override void Release()
        {
            if (_holdsDevice) Helper.ReleaseCamera(_path);
            _holdsDevice = false;
        }

        protected override void Paint(byte[] frame, int width, int height, long n)
        {
            int stride = width * 3;
            for (int x = 0; x < width; x++)
                Buffer.BlockCopy(Bars[x * Bars.Length / width], 0, frame, x * 3, 3);
            for (int y = 1; y < height; y++)
                Buffer.BlockCopy(frame, 0, frame, y * stride, stride);
            int band = (int)(n * 4 % height);
            for (int y = band; y < Math.Min(height, band + 16); y++)
                Array.Fill(frame, (byte)128, y * stride, stride);
        }
    }

    /// <summary>Captures the monitor at <c>path</c> in the size of <c>rect</c>: a desktop with a moving white square.</summary>
    public class FFmpegScreenSource : FFmpegVideoSource
    {
        private readonly string _path;

        public FFmpegScreenSource(string path, Rectangle rect, int frameRate) : base(rect.Width, rect.Height, frameRate)
        {
            _path = path;
        }

        protected override void Open()
        {
            if (FFmpegMonitorManager.GetMonitorDevices().All(m => m.Path != _path))
                throw new ApplicationException($"Could not open display {_path}.");
        }

        protected override void Paint(byte[] frame, int width, int height, long n)
        {
            int stride = width * 3;
            for (int x = 0; x < width; x++)
            {
                frame[x * 3] = 96; frame[x * 3 + 1] = 64; frame[x * 3 + 2] = 32;
            }
            for (int y = 1; y < height; y++)
                Buffer.BlockCopy(frame, 0, frame, y * stride, stride);
            Array.Fill(frame, (byte)200, 0, Math.Min(24, height) * stride);
            int size = Math.Min(64, Math.Min(width, height));
            int left = (int)(n * 8 % Math.Max(1, width - size)), top = (height - size) / 2;
            for (int y = top; y < top + size; y++)
                Array.Fill(frame, (byte)255, y * stride + left * 3, size * 3);
        }
    }

    /// <summary>Decodes the samples handed to GotVideoFrame while started and raises each decoded BGR24 frame.</summary>
    public class FFmpegVideoEndPoint : IDisposable
    {
        private readonly object _sync = new object();
        private VideoFormat _format;
        private volatile bool _started;
        private byte[] _frame;

        public event VideoSinkSampleDecodedFasterDelegate OnVideoSinkDecodedSampleFaster;

        public List<VideoFormat> GetVideoSinkFormats() => StandInCodec.Formats.ToList();

        public void SetVideoSinkFormat(VideoFormat videoFormat) => _format = videoFormat;

        public Task StartVideoSink()
        {
            _started = true;
            return Task.CompletedTask;
        }

        public void GotVideoFrame(IPEndPoint remoteEndPoint, uint timestamp, byte[] payload, VideoFormat format)
        {
            if (!_started || payload == null) return;
            lock (_sync)
            {
                // A real VP8, VP9 or H264 sample fails this check and is dropped in this stub,
                // unlike the package's end point, which decodes such samples with FFmpeg.
                if (!StandInCodec.TryDecode(payload, ref _frame, out int width, out int height))
                {
                    FFmpegInit.Logger?.LogDebug("A {Codec} sample that is not in the stand-in's coding was dropped.", format.Codec);
                    return;
                }
                OnVideoSinkDecodedSampleFaster?.Invoke(new RawImage
                {
                    Width = width,
                    Height = height,
                    Stride = width * 3,
                    PixelFormat = VideoPixelFormatsEnum.Bgr,
                    Sample = Marshal.UnsafeAddrOfPinnedArrayElement(_frame, 0)
                });
            }
        }

        public Task CloseVideo()
        {
            _started = false;
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _started = false;
        }
    }

    /// <summary>
    /// The stand-in's coding of a BGR24 frame: "SIV1", width and height (int32), then runs of
    /// (count 1..255, B, G, R) over the pixels in row order.
    /// </summary>
    internal static class StandInCodec
    {
        internal static readonly VideoFormat[] Formats =
        {
            new VideoFormat(VideoCodecsEnum.VP8, 96), new VideoFormat(VideoCodecsEnum.VP9, 98), new VideoFormat(VideoCodecsEnum.H264, 100)
        };

        private static readonly byte[] Magic = { (byte)'S', (byte)'I', (byte)'V', (byte)'1' };

        internal static byte[] Encode(byte[] frame, int width, int height)
        {
            using var ms = new MemoryStream();
            ms.Write(Magic);
            ms.Write(BitConverter.GetBytes(width));
            ms.Write(BitConverter.GetBytes(height));
            int pixels = width * height;
            for (int p = 0; p < pixels;)
            {
                int run = 1, i = p * 3;
                for (int j = i + 3; run < 255 && p + run < pixels && frame[j] == frame[i] && frame[j + 1] == frame[i + 1] && frame[j + 2] == frame[i + 2]; j += 3)
                    run++;
                ms.WriteByte((byte)run);
                ms.Write(frame, i, 3);
                p += run;
            }
            return ms.ToArray();
        }

        internal static bool TryDecode(byte[] sample, ref byte[] frame, out int width, out int height)
        {
            width = height = 0;
            if (sample.Length < 12 || !sample.AsSpan(0, 4).SequenceEqual(Magic)) return false;
            width = BitConverter.ToInt32(sample, 4);
            height = BitConverter.ToInt32(sample, 8);
            if (width <= 0 || height <= 0 || width > 8192 || height > 8192) return false;
            int length = width * height * 3;
            if (frame == null || frame.Length != length) frame = GC.AllocateArray<byte>(length, pinned: true);
            int o = 0;
            for (int s = 12; s + 4 <= sample.Length && o < length; s += 4)
            {
                for (int k = 0; k < sample[s] && o < length; k++, o += 3)
                {
                    frame[o] = sample[s + 1]; frame[o + 1] = sample[s + 2]; frame[o + 2] = sample[s + 3];
                }
            }
            return o == length;
        }
    }
}
