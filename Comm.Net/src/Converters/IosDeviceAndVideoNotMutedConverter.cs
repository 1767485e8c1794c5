/*
 * Combines bound booleans into one flag that is true only while screen sharing on a non-iOS
 * device, and, when three values are bound, only with video off.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;

namespace Comm.Net.Converters
{
    public class IosDeviceAndVideoNotMutedConverter : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Count == 2 && values[0] is bool isScreenShare && values[1] is bool isDeviceTypeIos)
            {
                return isScreenShare && !isDeviceTypeIos;
            }
            
            // The three-value order is sharing, video, iOS, so true, false, false gives true, and
            // a true video value always gives false.
            if (values.Count == 3 && values[0] is bool isScreenSharing && values[1] is bool isVideoOn && values[2] is bool isIosDevice)
            {
                return isScreenSharing && !isVideoOn && !isIosDevice;
            }

            return false;
        }


        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
