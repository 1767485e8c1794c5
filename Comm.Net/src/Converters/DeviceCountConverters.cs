using Avalonia.Data.Converters;
using System;

namespace Comm.Net.Converters
{
    /// <summary>
    /// A device list's count to a ComboBox placeholder: NoDeviceText when the count is 0, else none.
    /// </summary>
    public class DeviceCountToPlaceholderConverter : IValueConverter
    {
        public string NoDeviceText { get; set; }

        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return value is int count && count > 0 ? null : NoDeviceText;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A device list's count to IsEnabled: true when there is at least one device.
    /// </summary>
    public class DeviceCountToEnabledConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return value is int count && count > 0;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
