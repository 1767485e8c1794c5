using Avalonia.Data.Converters;
using Comm.Net.Caches;
using Comm.Net.Helpers;
using System;

namespace Comm.Net.Converters
{
    public class CacheImagePlaceholderConverter : IValueConverter
    {
        /// <summary>
        /// An avatar URL to the picture cached for it, read on every call so a finished download shows
        /// when the view model raises AvatarUrl again; no URL or no cached file gives the default
        /// avatar.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string url && url.Length > 0)
            {
                var cached = ProfilePictureCache.Get(url);
                if (cached != null)
                {
                    return cached;
                }
            }
            return ImageHelper.GetProfileImagePlaceHolder();
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
