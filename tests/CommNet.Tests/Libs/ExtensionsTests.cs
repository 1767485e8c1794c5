/*
 * Checks helpers from the Extensions namespace: DateTime to Unix milliseconds and seconds, a
 * random 16-digit long, and a bitmap resize that mirrors the image.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Extensions;
using Xunit;

namespace CommNet.Tests.Libs;

public class ExtensionsTests
{
    [Fact]
    public void Unix_time_counts_from_1970()
    {
        // One day, one second and 500 ms after the epoch gives 86,400,000 + 1,000 + 500 =
        // 86,401,500 ms; the seconds value drops the 500 ms.
        var date = new DateTime(1970, 1, 2, 0, 0, 1, 500);
        Assert.Equal(86_401_500L, date.ToUnixMilliseconds());
        Assert.Equal(86_401L, date.ToUnixSeconds());

        // A local time (here UTC+3) counts from the same instant.
        string tz = Environment.GetEnvironmentVariable("TZ");
        // Etc/GMT-3 is UTC+3 because Etc names invert the sign. Clearing the cache makes
        // TimeZoneInfo.Local read the new TZ.
        Environment.SetEnvironmentVariable("TZ", "Etc/GMT-3");
        TimeZoneInfo.ClearCachedData();
        try
        {
            var local = DateTime.SpecifyKind(date, DateTimeKind.Utc).ToLocalTime();
            Assert.Equal(86_401_500L, local.ToUnixMilliseconds());
            Assert.Equal(86_401L, local.ToUnixSeconds());
        }
        finally
        {
            // Restored even when an assertion fails, so later tests see the original zone.
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void Next16DigitLong_has_sixteen_digits()
    {
        // A fixed seed makes the 200 draws repeatable. Length 16 means each value lies between
        // 10^15 and 10^16 − 1.
        var random = new Random(1);
        for (int i = 0; i < 200; i++)
        {
            Assert.Equal(16, random.Next16DigitLong().ToString().Length);
        }
    }

    [Fact]
    public void GetRotatedBitmap_resizes_and_mirrors_horizontally()
    {
        using var source = new Bitmap(4, 2, PixelFormat.Format24bppRgb);
        source.SetPixel(0, 0, Color.Red);
        source.SetPixel(3, 1, Color.Blue);

        // Scaling 4×2 to 8×4 doubles each pixel. Mirrored, red at (0,0) ends in column 7, and blue
        // at (3,1) reaches (0,3).
        using var rotated = source.GetRotatedBitmap(8, 4);

        Assert.Equal(new Size(8, 4), rotated.Size);
        Assert.Equal(Color.Red.ToArgb(), rotated.GetPixel(7, 0).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), rotated.GetPixel(0, 3).ToArgb());
        Assert.Equal(Color.Black.ToArgb(), rotated.GetPixel(0, 0).ToArgb());
    }
}
