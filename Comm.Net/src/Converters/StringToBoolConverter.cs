using Avalonia.Data.Converters;
using System;

namespace Comm.Net.Converters
{
    public class StringToBoolConverter : IValueConverter
    {
        /// <summary>
        /// A non-empty string gives true; null, empty or a non-string value gives false.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return value is string text && text.Length > 0;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
