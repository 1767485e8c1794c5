/*
 * Tracks Windows audio endpoints through NAudio's MMDeviceEnumerator and turns them into
 * DeviceInfoArgs. RegisterNotificationClient snapshots the input endpoints, output endpoints and
 * cameras, then starts two WMI watchers for Plug and Play entities being created or deleted. When
 * a watcher fires, the entity's Name is matched against endpoint friendly names, the stored
 * snapshots are refreshed, and OnDeviceStateChanged reports the matching entry as Active or
 * NotPresent. The handlers and the default-device getters share one lock, because WMI raises its
 * events on its own threads. Dispose stops both watchers before disposing the enumerator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using SIPSorceryMedia.FFmpeg;

namespace AudioDevice
{
    public class NDeviceManager : AudioDeviceManager, IDisposable
    {
        private ManagementEventWatcher _creationWatcher = null;
        private ManagementEventWatcher _deletionWatcher = null;

        /// <summary>
        /// Used by every endpoint query in this class and disposed in Dispose.
        /// </summary>
        private readonly MMDeviceEnumerator _enumerator = new MMDeviceEnumerator();
        /// <summary>
        /// Serializes the default-device getters with the WMI handlers; the listing methods take no
        /// lock of their own and run under it only when a handler calls them.
        /// </summary>
        private readonly object _lock = new object();
        private List<Camera> _previousCameras;

        /// <summary>
        /// Maps only the four single NAudio states; any other value, such as the combined
        /// DeviceState.All, falls through MapDeviceState to Unknown.
        /// </summary>
        private static readonly Dictionary<DeviceState, AudioDeviceState> deviceStateMap = new Dictionary<DeviceState, AudioDeviceState>
        {
            { DeviceState.Active, AudioDeviceState.Active },
            { DeviceState.Disabled, AudioDeviceState.Disabled },
            { DeviceState.NotPresent, AudioDeviceState.NotPresent },
            { DeviceState.Unplugged, AudioDeviceState.Unplugged }
        };

        public override void RegisterNotificationClient()
        {
            // On other platforms nothing is captured or watched, so no state changes are reported
            // from this class.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                GetAllDevices();
                StartWatchers();
            }
        }

        private void GetAllDevices()
        {
            _previousInputDevices = GetAllAudioInputDevices();
            _previousOutputDevices = GetAllAudioOutputDevices();
            _previousCameras = FFmpegCameraManager.GetCameraDevices();
        }

        private void StartWatchers()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // WITHIN 2 makes WMI poll every 2 seconds, so a plug or unplug can be reported up
                // to about that long after it happens; the query matches every PnP entity, not
                // only audio ones.
                var creationQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
                _creationWatcher = new ManagementEventWatcher(creationQuery);
                _creationWatcher.EventArrived += DeviceCreation_EventArrived;
                _creationWatcher.Start();

                var deletionQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
                _deletionWatcher = new ManagementEventWatcher(deletionQuery);
                _deletionWatcher.EventArrived += DeviceDeletion_EventArrived;
                _deletionWatcher.Start();
            }
        }

        /// <summary>
        /// Returns the friendly name, not the ID, of the Console-role capture endpoint, or
        /// string.Empty when there is none or the lookup throws.
        /// </summary>
        public override string GetDefaultAudioInputDevice()
        {
            lock (_lock)
            {
                try
                {
                    MMDevice defaultInputDevice = _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
                    return defaultInputDevice.FriendlyName;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        public override string GetDefaultAudioOutputDevice()
        {
            lock (_lock)
            {
                try
                {
                    MMDevice defaultOutputDevice = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
                    return defaultOutputDevice.FriendlyName;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        public override List<DeviceInfoArgs> GetAllAudioInputDevices()
        {
            List<DeviceInfoArgs> inputDevices = new List<DeviceInfoArgs>();
            // DeviceState.All also returns disabled, unplugged and not-present endpoints, so the
            // list is not limited to usable inputs; each entry's state comes from MapDeviceState.
            MMDeviceCollection devices = _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.All);

            foreach (MMDevice device in devices)
            {
                // An endpoint whose properties throw is left out, so the result can be shorter
                // than the collection.
                try
                {
                    inputDevices.Add(new DeviceInfoArgs(device.ID, device.FriendlyName, DeviceType.AudioInput, IsDefaultDevice(device), MapDeviceState(device.State)));
                }
                catch
                {
                    // Ignore any devices that cause exceptions
                }
            }
            return inputDevices;
        }

        public override List<DeviceInfoArgs> GetAllAudioOutputDevices()
        {
            List<DeviceInfoArgs> outputDevices = new List<DeviceInfoArgs>();
            MMDeviceCollection devices = _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.All);

            foreach (MMDevice device in devices)
            {
                try
                {
                    outputDevices.Add(new DeviceInfoArgs(device.ID, device.FriendlyName, DeviceType.AudioOutput, IsDefaultDevice(device), MapDeviceState(device.State)));
                }
                catch
                {
                    // Ignore any devices that cause exceptions
                }
            }
            return outputDevices;
        }

        /// <summary>
        /// Looks up the default endpoint for the device's own data flow on every call, so listing N
        /// devices makes N extra lookups; no default or a failed lookup gives false.
        /// </summary>
        private bool IsDefaultDevice(MMDevice device)
        {
            try
            {
                MMDevice defaultDevice = _enumerator.GetDefaultAudioEndpoint(device.DataFlow, Role.Console);
                return defaultDevice != null && device.ID == defaultDevice.ID;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both snapshots are refreshed before matching, so they are updated even when the new PnP
        /// entity is not an audio endpoint.
        /// </summary>
        private void DeviceCreation_EventArrived(object sender, EventArrivedEventArgs e)
        {
            lock (_lock)
            {
                string deviceName = GetDeviceName(e);
                if (deviceName != null)
                {
                    var inputDevices = GetAllAudioInputDevices();
                    _previousInputDevices = inputDevices;
                    var outputDevices = GetAllAudioOutputDevices();
                    _previousOutputDevices = outputDevices;

                    // Only the first entry with exactly the same name is reported, and a
                    // notification happens only when the PnP Name equals an endpoint FriendlyName.
                    DeviceInfoArgs inputDevice = inputDevices.FirstOrDefault(d => d.DeviceName == deviceName);
                    if (inputDevice != null)
                    {
                        // The state is forced to Active whatever enumeration mapped it to.
                        inputDevice.DeviceState = AudioDeviceState.Active;
                        OnDeviceStateChanged(inputDevice);
                    }

                    DeviceInfoArgs outputDevice = outputDevices.FirstOrDefault(d => d.DeviceName == deviceName);
                    if (outputDevice != null)
                    {
                        outputDevice.DeviceState = AudioDeviceState.Active;
                        OnDeviceStateChanged(outputDevice);
                    }
                }
            }
        }

        /// <summary>
        /// Matches against the snapshot taken before the removal, because the removed endpoint is
        /// no longer in a fresh enumeration.
        /// </summary>
        private void DeviceDeletion_EventArrived(object sender, EventArrivedEventArgs e)
        {
            lock (_lock)
            {
                string deviceName = GetDeviceName(e);
                if (deviceName != null)
                {
                    if (_previousInputDevices != null)
                    {
                        DeviceInfoArgs deviceArg = _previousInputDevices.FirstOrDefault(d => d.DeviceName == deviceName);
                        if (deviceArg != null)
                        {
                            // The snapshot is replaced before the event is raised; the reported
                            // object is the old entry, no longer held by any snapshot, marked
                            // NotPresent and not default.
                            _previousInputDevices = GetAllAudioInputDevices();
                            deviceArg.DeviceState = AudioDeviceState.NotPresent;
                            deviceArg.IsDefault = false;
                            OnDeviceStateChanged(deviceArg);
                        }
                    }
                    if (_previousOutputDevices != null)
                    {
                        DeviceInfoArgs deviceArg = _previousOutputDevices.FirstOrDefault(d => d.DeviceName == deviceName);
                        if (deviceArg != null)
                        {
                            _previousOutputDevices = GetAllAudioOutputDevices();
                            deviceArg.DeviceState = AudioDeviceState.NotPresent;
                            deviceArg.IsDefault = false;
                            OnDeviceStateChanged(deviceArg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads Name from the TargetInstance object embedded in the WMI event; returns null when
        /// that property is null or when not on Windows, and both handlers then do nothing.
        /// </summary>
        private static string GetDeviceName(EventArrivedEventArgs e)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                ManagementBaseObject newEvent = (ManagementBaseObject)e.NewEvent["TargetInstance"];
                return newEvent["Name"]?.ToString();
            }

            return null;
        }

        private static AudioDeviceState MapDeviceState(DeviceState deviceState)
        {
            if (deviceStateMap.TryGetValue(deviceState, out AudioDeviceState audioDeviceState))
            {
                return audioDeviceState;
            }

            return AudioDeviceState.Unknown;
        }

        /// <summary>
        /// Fields are set to null after disposal, so a repeated call finds nothing to stop.
        /// </summary>
        private void StopWatchers()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (_creationWatcher != null)
                {
                    _creationWatcher.Stop();
                    _creationWatcher.Dispose();
                    _creationWatcher = null;
                }
                if (_deletionWatcher != null)
                {
                    _deletionWatcher.Stop();
                    _deletionWatcher.Dispose();
                    _deletionWatcher = null;
                }
            }
        }

        /// <summary>
        /// Watchers are stopped first because their handlers enumerate through _enumerator, which
        /// is disposed next.
        /// </summary>
        public override void Dispose()
        {
            StopWatchers();
            _enumerator.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
