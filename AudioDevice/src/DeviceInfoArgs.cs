/*
 * Carries one device's identifier, name and direction, which stay fixed, and its default flag and
 * presence state, which the managers overwrite before raising a change.
 */
using System;

namespace AudioDevice
{
    public class DeviceInfoArgs : EventArgs
    {
        /// <summary>
        /// The only value AudioDeviceComparer compares.
        /// </summary>
        public string DeviceID { get; }

        public string DeviceName { get; }

        public DeviceType DeviceType { get; }


        public bool IsDefault { get; set; }

        public AudioDeviceState DeviceState { get; set; }

        public DeviceInfoArgs(string deviceID, string deviceName, DeviceType deviceType, bool isDefault, AudioDeviceState deviceState)
        {
            DeviceID = deviceID;
            DeviceName = deviceName;
            DeviceType = deviceType;
            IsDefault = isDefault;
            DeviceState = deviceState;
        }
    }
}
