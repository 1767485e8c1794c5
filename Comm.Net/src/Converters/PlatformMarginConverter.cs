using Avalonia;
using Avalonia.Data.Converters;
using System;

namespace Comm.Net.Converters
{
    public class PlatformMarginConverter : IValueConverter
    {
        /// <summary>
        /// The caller name's margin on the call-ended screen. The per-platform values are not known,
        /// so every platform gets none; the bound value is not read.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return new Thickness(0);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
