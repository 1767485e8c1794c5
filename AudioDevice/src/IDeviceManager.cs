/*
 * Defines the device state and device kind enums, and the contract a device manager implements to
 * report default and all audio endpoints and to raise DeviceChanged; managers are disposable.
 */
using System;
using System.Collections.Generic;

namespace AudioDevice
{
    public enum AudioDeviceState
    {
        Active,
        Disabled,
        NotPresent,
        Unplugged,
        Unknown
    }

    public enum DeviceType
    {
        AudioInput,
        AudioOutput,
        Video
    }

    public interface IDeviceManager : IDisposable
    {
        string GetDefaultAudioInputDevice();
        string GetDefaultAudioOutputDevice();
        void RegisterNotificationClient();
        List<DeviceInfoArgs> GetAllAudioInputDevices();
        List<DeviceInfoArgs> GetAllAudioOutputDevices();
        event EventHandler<DeviceInfoArgs> DeviceChanged;
    }
}
