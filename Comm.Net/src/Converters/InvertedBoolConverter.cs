using Avalonia.Data.Converters;
using System;

namespace Comm.Net.Converters
{
    public class InvertedBoolConverter : IValueConverter
    {
        /// <summary>
        /// True gives false; false, null (an unset bool?) or any other value gives true.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return value is not true;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return value is not true;
        }
    }
}
