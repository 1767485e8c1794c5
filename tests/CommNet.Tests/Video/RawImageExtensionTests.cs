/*
 * Drives RawImageExtension's two conversions inside a headless Avalonia application. It feeds them
 * a pinned 2x2 BGR buffer wrapped in a RawImage and reads each returned bitmap back as colour
 * tuples. The same frame is then given a padded stride and an unsupported pixel format, and both
 * conversions must return null.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using CSharp.WebRTC.FFmpeg.CrossPlatform.Integration.Extensions;
using SIPSorceryMedia.Abstractions;
using Xunit;

// The test assembly's one Avalonia application: headless, drawing with Skia so bitmaps keep their pixels.
[assembly: AvaloniaTestApplication(typeof(CommNet.Tests.Video.HeadlessApp))]

namespace CommNet.Tests.Video;

public class HeadlessApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public class RawImageExtensionTests
{
    /// <summary>
    /// Each tuple is the first three bytes of a four-byte bitmap pixel, as Pixels reads them.
    /// </summary>
    private static readonly (byte, byte, byte) Red = (255, 0, 0), Green = (0, 255, 0), Blue = (0, 0, 255), White = (255, 255, 255);

    [AvaloniaFact]
    public void Bgr_frame_becomes_a_bitmap_of_its_colours_flipped_on_request()
    {
        // 2x2, packed B,G,R: top row red, green; bottom row blue, white.
        byte[] bgr = { 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 255 };
        // Pinned so the address handed to the frame as Sample stays valid while the converter
        // reads it; it is freed in finally.
        var pin = GCHandle.Alloc(bgr, GCHandleType.Pinned);
        try
        {
            var frame = new RawImage { Width = 2, Height = 2, Stride = 6, PixelFormat = VideoPixelFormatsEnum.Bgr, Sample = pin.AddrOfPinnedObject() };
            var converter = new RawImageExtension();
            Assert.Equal(new[] { Red, Green, Blue, White }, Pixels(converter.ToAvaloniaBitmapUnsafe(frame, false)));
            // flipVertically (the local camera view) flips it upside down.
            Assert.Equal(new[] { Blue, White, Red, Green }, Pixels(converter.ToAvaloniaBgr24BitmapUnsafe(frame, true)));

            // Padded rows and formats it cannot draw give no bitmap.
            frame.Stride = 8;
            // A stride of 8 is more than Width 2 times 3 bytes, so the rows carry padding.
            Assert.Null(converter.ToAvaloniaBgr24BitmapUnsafe(frame, false));
            frame.Stride = 6;
            frame.PixelFormat = VideoPixelFormatsEnum.I420;
            Assert.Null(converter.ToAvaloniaBitmapUnsafe(frame, false));
        }
        finally { pin.Free(); }
    }

    private static (byte, byte, byte)[] Pixels(Bitmap bitmap)
    {
        using var buffer = ((WriteableBitmap)bitmap).Lock();
        var pixels = new List<(byte, byte, byte)>();
        for (int y = 0; y < buffer.Size.Height; y++)
        {
            var row = new byte[buffer.Size.Width * 4];
            // Rows of the locked buffer start RowBytes apart, which can exceed Width times 4; for
            // this 2x2 bitmap each copy takes 8 bytes.
            Marshal.Copy(buffer.Address + y * buffer.RowBytes, row, 0, row.Length);
            for (int x = 0; x < buffer.Size.Width; x++)
                pixels.Add((row[x * 4], row[x * 4 + 1], row[x * 4 + 2]));
        }
        return pixels.ToArray();
    }
}
