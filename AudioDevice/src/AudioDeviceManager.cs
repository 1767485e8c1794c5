/*
 * Defines the contract shared by platform device managers, and the DeviceChanged event that
 * subclasses raise through OnDeviceStateChanged after diffing device snapshots.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Metadata;

namespace AudioDevice
{
    public abstract class AudioDeviceManager: IDeviceManager, IDisposable
    {
        /// <summary>
        /// Previous device lists used for diffing; null until a subclass's
        /// RegisterNotificationClient fills them.
        /// </summary>
        protected List<DeviceInfoArgs>? _previousInputDevices;
        protected List<DeviceInfoArgs>? _previousOutputDevices;
        public event EventHandler<DeviceInfoArgs>? DeviceChanged;

        public abstract string GetDefaultAudioInputDevice();

        public abstract string GetDefaultAudioOutputDevice();

        public abstract void RegisterNotificationClient();

        public abstract List<DeviceInfoArgs> GetAllAudioInputDevices();

        public abstract List<DeviceInfoArgs> GetAllAudioOutputDevices();

        protected virtual void OnDeviceStateChanged(DeviceInfoArgs e)
        {
            DeviceChanged?.Invoke(this, e);
        }

        public abstract void Dispose();
    }
}
