/*
 * Makes two device records equal exactly when their DeviceID strings match, so Except finds added
 * and removed devices by identifier.
 */
using System.Collections.Generic;

namespace AudioDevice
{
    public class AudioDeviceComparer : IEqualityComparer<DeviceInfoArgs>
    {
        public bool Equals(DeviceInfoArgs? x, DeviceInfoArgs? y)
        {
            return x.DeviceID == y.DeviceID;
        }

        public int GetHashCode(DeviceInfoArgs obj)
        {
            return obj.DeviceID.GetHashCode();
        }
    }
}
