using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Data.Converters;

namespace Comm.Net.Converters;

public class MultipleBooleanToBooleanConverter : IMultiValueConverter
{
    /// <summary>
    /// Any unset value gives false. Non-bool values are skipped, so an empty list or a list with no
    /// bools gives true.
    /// </summary>
    public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // For unknown reason, sometime values come as 'Avalonia.AvaloniaProperty.UnsetValue', not as false
        // probably binding issue.
        if (values.Any(v => v == AvaloniaProperty.UnsetValue))
        {
            return false;
        }

        if (values.OfType<bool>().All(b => b))
        {
            return true;
        }

        return false;
    }
}
