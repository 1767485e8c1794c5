/*
 * Converts SIPSorcery RawImage frames, which are unmanaged pixel buffers with a width, height,
 * stride and format, into opaque Rgba8888 Avalonia bitmaps. The dispatcher maps the frame format
 * and routes Rgb24 or Bgr24 frames to one of two converters. Each converter checks the pointer and
 * stride and loads the pixels into an ImageSharp image. It can flip that image vertically, then
 * copies it row by row into a locked WriteableBitmap. A static lock means only one conversion runs
 * at a time.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SIPSorceryMedia.Abstractions;
using SixLabors.ImageSharp;
using System;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.PixelFormats;
using System.Drawing;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using SixLabors.ImageSharp.Processing;
using System.Runtime.InteropServices;

namespace CSharp.WebRTC.FFmpeg.CrossPlatform.Integration.Extensions
{
    public class RawImageExtension
    {
        /// <summary>
        /// This lock is static, so it is shared by all instances, and each converter holds it for
        /// its entire body.
        /// </summary>
        private static readonly object _lockObject = new object();

        /// <summary>
        /// Returns null for any format other than Rgb or Bgr, including Bgra, I420 and NV12. When
        /// flipVertically is true the image is flipped vertically.
        /// </summary>
        public Bitmap? ToAvaloniaBitmapUnsafe(RawImage rawImage, bool flipVertically)
        {
            PixelFormat? pixelFormat = MapRawImageFormatToAvaloniaFormat(rawImage.PixelFormat);
            // The pattern unwraps the nullable result, so unmapped formats skip straight to the
            // null return.
            if (pixelFormat is PixelFormat format)
            {
                if (format == PixelFormats.Rgb24)
                {
                    return ToAvaloniaRgb24BitmapUnsafe(rawImage, flipVertically);
                }

                if (format == PixelFormats.Bgr24)
                {
                    return ToAvaloniaBgr24BitmapUnsafe(rawImage, flipVertically);
                }
            }

            return null;
        }

        public unsafe Bitmap? ToAvaloniaRgb24BitmapUnsafe(RawImage rawImage, bool flipVertically)
        {
            // ================= THESE WILL LOCK THE THREAD, WAIT TILL FINSIH=================
            lock (_lockObject)
            {
                // A zero sample pointer gives null rather than an exception.
                if (rawImage.Sample == IntPtr.Zero)
                {
                    return null;
                }

                if (!ValidateStride(rawImage.Width, rawImage.Stride, PixelFormats.Rgb24))
                {
                    return null;
                }

                // The frame is copied into a managed array so that the byte swap below does not
                // change the caller's unmanaged buffer. For a 640x480 frame the stride is 1920 and
                // the array holds 921600 bytes.
                var frameBytes = new byte[rawImage.Height * rawImage.Stride];

                // Copy unmanaged memory to managed array
                Marshal.Copy(rawImage.Sample, frameBytes, 0, frameBytes.Length);

                // The first and third bytes of each 3-byte group are swapped, so the bytes
                // 10,20,30 become 30,20,10. ValidateStride has forced Stride to equal Width times
                // 3, so the length is a multiple of 3 and i + 2 never goes past the end.
                for (int i = 0; i < frameBytes.Length; i += 3)
                {
                    // Swap BGR to RGB
                    byte temp = frameBytes[i];
                    frameBytes[i] = frameBytes[i + 2];
                    frameBytes[i + 2] = temp;
                }

                var rawDataSpan = new Span<byte>(frameBytes);
                var image = Image.LoadPixelData<Rgb24>(
                    rawDataSpan,
                    rawImage.Width,
                    rawImage.Height);

                // Flipping happens before the copy, so source row 0 ends up at bitmap row Height -
                // 1.
                if (flipVertically)
                {
                    image.Mutate(x => x.Flip(FlipMode.Vertical));
                }

                var writeableBitmap = new WriteableBitmap(
                    new PixelSize(image.Width, image.Height),
                    new Avalonia.Vector(96, 96),
                    PixelFormats.Rgba8888,
                    AlphaFormat.Opaque);

                using (var buffer = writeableBitmap.Lock())
                {
                    image.ProcessPixelRows(accessor =>
                    {
                        for (var y = 0; y < accessor.Height; y++)
                        {
                            var pixelRow = accessor.GetRowSpan(y);

                            // The row start comes from RowBytes, not from Width times 4, in case
                            // the bitmap pads its rows.
                            byte* destRow = (byte*)buffer.Address + (y * buffer.RowBytes);

                            for (var x = 0; x < pixelRow.Length; x++)
                            {
                                var pixel = pixelRow[x];
                                destRow[(x * 4) + 0] = pixel.R;
                                destRow[(x * 4) + 1] = pixel.G;
                                destRow[(x * 4) + 2] = pixel.B;
                                destRow[(x * 4) + 3] = 255; // Alpha
                            }
                        }
                    });
                }

                // Only the intermediate ImageSharp image is disposed here, and the RawImage buffer
                // is left as it is.
                image.Dispose();

                return writeableBitmap;
            }
        }

        public unsafe Bitmap? ToAvaloniaBgr24BitmapUnsafe(RawImage rawImage, bool flipVertically)
        {
            // ================= THESE WILL LOCK THE THREAD, WAIT TILL FINSIH=================
            lock (_lockObject)
            {
                if (rawImage.Sample == IntPtr.Zero)
                {
                    return null;
                }

                if (!ValidateStride(rawImage.Width, rawImage.Stride, PixelFormats.Bgr24))
                {
                    return null;
                }

                // No copy is made here: the span points straight at Sample. Sample must therefore
                // stay valid and hold at least Height times Stride bytes while the image loads.
                var rawDataSpan = new Span<byte>(rawImage.Sample.ToPointer(), rawImage.Height * rawImage.Stride);
                var image = Image.LoadPixelData<Bgr24>(
                    rawDataSpan,
                    rawImage.Width,
                    rawImage.Height);

                if (flipVertically)
                {
                    image.Mutate(x => x.Flip(FlipMode.Vertical));
                }

                var writeableBitmap = new WriteableBitmap(
                    new PixelSize(image.Width, image.Height),
                    new Avalonia.Vector(96, 96),
                    PixelFormats.Rgba8888,
                    AlphaFormat.Opaque);

                using (var buffer = writeableBitmap.Lock())
                {
                    image.ProcessPixelRows(accessor =>
                    {
                        for (var y = 0; y < accessor.Height; y++)
                        {
                            var pixelRow = accessor.GetRowSpan(y);

                            byte* destRow = (byte*)buffer.Address + (y * buffer.RowBytes);

                            for (var x = 0; x < pixelRow.Length; x++)
                            {
                                var pixel = pixelRow[x];
                                destRow[(x * 4) + 0] = pixel.R;
                                destRow[(x * 4) + 1] = pixel.G;
                                destRow[(x * 4) + 2] = pixel.B;
                                destRow[(x * 4) + 3] = 255; // Alpha
                            }
                        }
                    });
                }

                // The intermediate image is released, and the bitmap, which owns its own memory,
                // is returned.
                image.Dispose();

                return writeableBitmap;
            }
        }

        /// <summary>
        /// Only tightly packed rows are accepted. Rgb24 has 24 bits per pixel, which is 3 bytes, so
        /// a width of 640 needs a stride of exactly 1920. A padded stride such as 1924 is logged
        /// and rejected, and the caller then returns null.
        /// </summary>
        private bool ValidateStride(
            int imageWidth,
            int actualStride,
            PixelFormat pixelFormat)
        {
            int bytesPerPixel = pixelFormat.BitsPerPixel / 8;
            int expectedStride = imageWidth * bytesPerPixel;

            if (actualStride != expectedStride)
            {
                Console.WriteLine($"Stride mismatch: Expected {expectedStride}, but got {actualStride}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Bgra maps to Bgra8888, but ToAvaloniaBitmapUnsafe only acts on the Rgb24 and Bgr24
        /// results, so Bgra frames still end up as null.
        /// </summary>
        private PixelFormat? MapRawImageFormatToAvaloniaFormat(VideoPixelFormatsEnum rawImageFormat)
        {
            return rawImageFormat switch
            {
                // BGR to BGR intead of RGB to BRG
                VideoPixelFormatsEnum.Bgr => PixelFormats.Bgr24,
                VideoPixelFormatsEnum.Rgb => PixelFormats.Rgb24,
                VideoPixelFormatsEnum.Bgra => PixelFormats.Bgra8888,
                VideoPixelFormatsEnum.I420 => null,
                VideoPixelFormatsEnum.NV12 => null,
                _ => null
            };
        }
    }
}
