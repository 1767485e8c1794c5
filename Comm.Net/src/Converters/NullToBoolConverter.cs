/*
 * Two Avalonia value converters that report whether a bound value is present as a bool, meant for
 * one-way bindings since neither converts back.
 */
using Avalonia.Data.Converters;
using System;

namespace Comm.Net.Converters
{
    /// <summary>
    /// Any value gives true, null gives false.
    /// </summary>
    public class NullToBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Only a null reference counts as missing, so an empty string or a zero still gives
            // true.
            return value != null;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Writing back from the target throws, so bind this converter one-way.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Null gives true, any value gives false.
    /// </summary>
    public class NullToInvertedBoolConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Mirror of NullToBoolConverter: an empty string or a zero still gives false here.
            return value == null;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
