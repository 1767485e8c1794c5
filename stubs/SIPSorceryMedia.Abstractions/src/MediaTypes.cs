// Stand-in for the SIPSorceryMedia.Abstractions package (not served): the video frame, format and
// codec types and the sample delegates that CommNet's code names, and nothing else.
using System;
using System.Runtime.InteropServices;

namespace SIPSorceryMedia.Abstractions
{
    public enum VideoPixelFormatsEnum
    {
        Rgb,
        Bgr,
        Bgra,
        Rgba,
        I420,
        NV12
    }

    public enum VideoCodecsEnum
    {
        Unknown,
        JPEG,
        H263,
        VP8,
        VP9,
        AV1,
        H264,
        H265
    }

    public struct VideoFormat
    {
        public VideoCodecsEnum Codec { get; }
        public int FormatID { get; }
        public int ClockRate { get; }

        public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate = 90000)
        {
            Codec = codec;
            FormatID = formatID;
            ClockRate = clockRate;
        }
    }

    /// <summary>A raw video frame: pixels at <see cref="Sample"/>, rows <see cref="Stride"/> bytes apart.</summary>
    public class RawImage
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Stride { get; set; }
        public IntPtr Sample { get; set; }
        public VideoPixelFormatsEnum PixelFormat { get; set; }

        /// <summary>Copies the frame's bytes (Stride * Height) into a new array.</summary>
        public byte[] GetBuffer()
        {
            byte[] buffer = new byte[Stride * Height];
            if (Sample != IntPtr.Zero)
            {
                Marshal.Copy(Sample, buffer, 0, buffer.Length);
            }
            return buffer;
        }
    }

    public delegate void RawVideoSampleFasterDelegate(uint durationMilliseconds, RawImage rawImage);

    public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);

    public delegate void VideoSinkSampleDecodedFasterDelegate(RawImage rawImage);
}
