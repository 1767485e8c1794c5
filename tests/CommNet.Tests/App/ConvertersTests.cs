/*
 * Runs the app's value converters under Avalonia's headless test runner and checks their output
 * for sample inputs. It ends with the avatar converter, which is given a URL whose picture was
 * written into the user's cache, then a URL with no cached file, then null.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Comm.Net.Converters;
using Comm.Net.Helpers;
using Xunit;

namespace CommNet.Tests.App;

/// <summary>
/// The converters App.axaml registers for the markup's StaticResource keys.
/// </summary>
public class ConvertersTests
{
    /// <summary>
    /// Target type, parameter and culture are fixed, so each assertion below turns only on the
    /// input value.
    /// </summary>
    private static object Convert(IValueConverter converter, object value) =>
        converter.Convert(value, typeof(object), null, CultureInfo.InvariantCulture);

    /// <summary>
    /// AvaloniaFact runs the body inside a headless Avalonia application, which the WriteableBitmap
    /// and Bitmap calls below run against.
    /// </summary>
    [AvaloniaFact]
    public void Converters_follow_their_rules()
    {
        var inverted = new InvertedBoolConverter();
        Assert.Equal(false, Convert(inverted, true));
        Assert.Equal(true, Convert(inverted, false));
        // A null bool? also gives true, the same as false.
        Assert.Equal(true, Convert(inverted, (bool?)null));

        Assert.Equal(true, Convert(new NullToBoolConverter(), "x"));
        Assert.Equal(false, Convert(new NullToBoolConverter(), null));
        Assert.Equal(false, Convert(new NullToInvertedBoolConverter(), "x"));
        Assert.Equal(true, Convert(new NullToInvertedBoolConverter(), null));

        Assert.Equal(true, Convert(new StringToBoolConverter(), "Ringing"));
        // The empty string gives false, as null does, while a word such as Ringing gives true.
        Assert.Equal(false, Convert(new StringToBoolConverter(), ""));
        Assert.Equal(false, Convert(new StringToBoolConverter(), null));

        var placeholder = new DeviceCountToPlaceholderConverter { NoDeviceText = "No camera found" };
        Assert.Equal("No camera found", Convert(placeholder, 0));
        // A count of 2 gives null, meaning no placeholder text, while 0 gives NoDeviceText.
        Assert.Null(Convert(placeholder, 2));
        Assert.Equal(false, Convert(new DeviceCountToEnabledConverter(), 0));
        Assert.Equal(true, Convert(new DeviceCountToEnabledConverter(), 1));

        // Avatars: the picture cached for the URL (under $HOME/Caches/ProfilePicture, named by the MD5
        // of the URL), else the default avatar shipped beside the program.
        const string url = "http://127.0.0.1:5080/avatar/ann.png";
        // ToHexString gives upper-case hex, and the name has no extension. The converter must
        // build this same path for the 2x2 bitmap to be found.
        string cached = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Caches", "ProfilePicture",
            System.Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(url))));
        Directory.CreateDirectory(Path.GetDirectoryName(cached));
        // A 2x2 bitmap, so that a picture loaded from the cache can be told apart from the 1x1
        // placeholder checked at the end.
        new WriteableBitmap(new PixelSize(2, 2), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul).Save(cached);
        var avatars = new CacheImagePlaceholderConverter();
        try
        {
            Assert.Equal(new PixelSize(2, 2), ((Bitmap)Convert(avatars, url)).PixelSize);
        }
        finally
        {
            // Deleted in finally, so a failed assertion leaves no file in the user's cache for
            // later runs to pick up.
            File.Delete(cached);
        }
        // Assert.Same: both a URL with no cached file and null give the one shared placeholder
        // instance, not a fresh copy.
        Assert.Same(ImageHelper.GetProfileImagePlaceHolder(), Convert(avatars, "http://127.0.0.1:5080/avatar/bob.png"));
        Assert.Same(ImageHelper.GetProfileImagePlaceHolder(), Convert(avatars, null));
        Assert.Equal(new PixelSize(1, 1), ImageHelper.GetProfileImagePlaceHolder().PixelSize);
    }
}
