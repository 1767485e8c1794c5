/*
 * Converts an ImageSharp Bgr24 image into an Avalonia WriteableBitmap in Rgba8888 layout, adding
 * an opaque alpha byte to each pixel. The two methods produce the same result. One writes each
 * pixel as a packed 32-bit integer through Marshal, and the other writes the four bytes through a
 * raw pointer. Both dispose the input image before returning.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace CSharp.WebRTC.FFmpeg.CrossPlatform.Integration.Extensions
{
    public static class ImageBgr24Extension
    {
        public static Bitmap ToAvaloniaBitmap(this Image<Bgr24> image)
        {
            // The destination uses 4 bytes per pixel at 96 DPI, while the source uses 3, so every
            // pixel grows by one alpha byte.
            var writeableBitmap = new WriteableBitmap(
                new PixelSize(image.Width, image.Height),
                new Vector(96, 96),
                PixelFormats.Rgba8888,
                AlphaFormat.Opaque);

            // The lock exposes the bitmap's backing memory until it is disposed.
            using (var buffer = writeableBitmap.Lock())
            {
                image.ProcessPixelRows(accessor =>
                {
                    for (var y = 0; y < accessor.Height; y++)
                    {
                        // Each destination row starts at Address plus y times RowBytes, because a
                        // row may be wider than Width times 4.
                        var pixelRow = accessor.GetRowSpan(y);

                        // Get target row offset
                        var rowOffset = buffer.Address + (y * buffer.RowBytes);

                        // Copy row by row
                        for (var x = 0; x < pixelRow.Length; x++)
                        {
                            var pixel = pixelRow[x];
                            // With R=0x10, G=0x20, B=0x30 the value is 0xFF302010. On a
                            // little-endian machine this is stored as the bytes 10 20 30 FF, which
                            // is the Rgba8888 order. The unchecked cast is needed because
                            // 0xFF000000 is larger than int.MaxValue.
                            var value = pixel.R | (pixel.G << 8) | (pixel.B << 16) | unchecked((int)0xFF000000);
                            Marshal.WriteInt32(rowOffset + x * 4, value);
                        }
                    }
                });
            }

            // The caller's image is disposed here, so it must not be used after this call.
            image.Dispose();

            return writeableBitmap;
        }

        public static Bitmap ToAvaloniaBitmapUnsafe(this Image<Bgr24> image)
        {
            var writeableBitmap = new WriteableBitmap(
                new PixelSize(image.Width, image.Height),
                new Vector(96, 96),
                PixelFormats.Rgba8888,
                AlphaFormat.Opaque);

            using (var buffer = writeableBitmap.Lock())
            {
                image.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < accessor.Height; y++)
                    {
                        Span<Bgr24> pixelRow = accessor.GetRowSpan(y);


                        unsafe
                        {
                            // This writes the same RGBA byte order as the Marshal version, one
                            // byte at a time. It needs the project to allow unsafe code.
                            byte* destRow = (byte*)buffer.Address + (y * buffer.RowBytes);

                            for (int x = 0; x < pixelRow.Length; x++)
                            {
                                var pixel = pixelRow[x];
                                destRow[(x * 4) + 0] = pixel.R;
                                destRow[(x * 4) + 1] = pixel.G;
                                destRow[(x * 4) + 2] = pixel.B;
                                destRow[(x * 4) + 3] = 255; // Alpha
                            }
                        }
                    }
                });
            }

            image.Dispose();

            return writeableBitmap;
        }
    }
}
