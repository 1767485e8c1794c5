/*
 * Maps a bound boolean to a grid size for Avalonia layouts, collapsing to zero pixels on false;
 * conversion back is not supported.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;

namespace Comm.Net.Converters
{
    public class BooleanToGridLengthConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool booleanValue)
            {
                // True with a string parameter such as "2*" parses it, while true without one
                // gives one star.
                if (booleanValue && parameter is string gridLengthString)
                {
                    return GridLength.Parse(gridLengthString);
                }
                return booleanValue ? new GridLength(1, GridUnitType.Star) : new GridLength(0, GridUnitType.Pixel);
            }
            // Non-boolean input, including null, falls back to automatic size.
            return GridLength.Auto;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
