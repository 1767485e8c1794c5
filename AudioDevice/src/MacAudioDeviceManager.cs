/*
 * Reports audio devices appearing and disappearing through callbacks written into the libsoundio
 * context. on_devices_change diffs fresh lists against the previous snapshots by DeviceID and
 * raises DeviceChanged for removals then additions, inputs before outputs, and
 * on_backend_disconnect starts a reconnect. The callbacks run only while events are flushed, which
 * a background task does by looping on SoundioWaitEvents. RegisterNotificationClient must follow
 * construction to take the snapshots, install the callbacks and start that loop, and a successful
 * reconnect calls it again on the new context. Dispose cancels and wakes the loop and waits for it
 * before destroying the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Alpha.Logging;

namespace AudioDevice
{
    public class MacAudioDeviceManager : AudioDeviceManager, IDisposable
    {
        /// <summary>
        /// libsoundio context; its struct also holds the callback pointers, and the handle is zero
        /// after Cleanup.
        /// </summary>
        private nint soundio;
        /// <summary>
        /// Held in fields so the garbage collector cannot reclaim these delegates while native code
        /// holds their function pointers.
        /// </summary>
        private MacSoundIOManager.SoundIODeviceChangeCallback deviceChangeCallback;
        private MacSoundIOManager.SoundIOBackendDisconnectCallback backendDisconnectCallback;
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// ReconnectBackend and Dispose wait on this task before destroying the context.
        /// </summary>
        private Task monitoringTask;
        private bool isReconnecting = false;

        public MacAudioDeviceManager()
        {
            InitializeSoundIO();
        }
        /// <summary>
        /// The flush makes libsoundio's device lists readable for the first snapshots; on failure
        /// soundio is left zero or unconnected and false is returned.
        /// </summary>
        private bool InitializeSoundIO()
        {
            soundio = MacSoundIOManager.SoundioCreate();
            if (soundio == IntPtr.Zero)
            {
                Log.Information("Out of memory in MacSoundIOManager", "InitializeSoundIO");
                return false;
            }

            int err = MacSoundIOManager.SoundioConnect(soundio);
            if (err != 0)
            {
                Log.Information("Error connecting to backend: " + Marshal.PtrToStringAnsi(MacSoundIOManager.SoundioStrerror(err)), "InitializeSoundIO");
                return false;
            }

            MacSoundIOManager.SoundioFlushEvents(soundio);
            return true;
        }

        /// <summary>
        /// Snapshots are taken before callbacks exist, so OnDevicesChange has a baseline; on
        /// reconnect they are replaced by the new context's lists, so changes during the outage
        /// raise no event.
        /// </summary>
        public override void RegisterNotificationClient()
        {
            // Initialize the device collections
            _previousInputDevices = GetAllAudioInputDevices();
            _previousOutputDevices = GetAllAudioOutputDevices();

            deviceChangeCallback = new MacSoundIOManager.SoundIODeviceChangeCallback(OnDevicesChange);
            backendDisconnectCallback = new MacSoundIOManager.SoundIOBackendDisconnectCallback(OnBackendDisconnect);

            // Pointers are written straight into the native SoundIO struct at the managed layout's
            // field offsets, so that layout must match libsoundio's.
            Marshal.WriteIntPtr(soundio, (int)Marshal.OffsetOf(typeof(MacSoundIOManager.SoundIO), "on_devices_change"),
                                Marshal.GetFunctionPointerForDelegate(deviceChangeCallback));
            Marshal.WriteIntPtr(soundio, (int)Marshal.OffsetOf(typeof(MacSoundIOManager.SoundIO), "on_backend_disconnect"),
                                Marshal.GetFunctionPointerForDelegate(backendDisconnectCallback));
            StartMonitoring();
        }

        /// <summary>
        /// Runs inside SoundioWaitEvents on the monitoring thread; the native pointer argument is
        /// not read, as the lists come from the field's context.
        /// </summary>
        private void OnDevicesChange(nint soundio)
        {
            if (_previousInputDevices == null || _previousOutputDevices == null)
                return;

            List<DeviceInfoArgs> currentInputDevices = GetAllAudioInputDevices();
            List<DeviceInfoArgs> currentOutputDevices = GetAllAudioOutputDevices();
            RaiseAudioInputDeviceEvent(currentInputDevices);
            RaiseAudioOutputDeviceEvent(currentOutputDevices);

            // Replaced after both diffs, so the next callback compares against this state.
            _previousInputDevices = currentInputDevices;
            _previousOutputDevices = currentOutputDevices;
        }

        /// <summary>
        /// Example: previous A, B and current B, C raise A with NotPresent and IsDefault false,
        /// then C as Active; a change of default alone raises nothing.
        /// </summary>
        private void RaiseAudioInputDeviceEvent(List<DeviceInfoArgs> currentInputDevices)
        {
            if (_previousInputDevices is null) return;

            // Except returns distinct items by DeviceID; removed records are the old snapshot's
            // objects, changed in place before raising.
            var removedevices = _previousInputDevices.Except(currentInputDevices, new AudioDeviceComparer()).ToList();
            var addedevices = currentInputDevices.Except(_previousInputDevices, new AudioDeviceComparer()).ToList();

            foreach (var removedevice in removedevices)
            {
                removedevice.IsDefault = false;
                removedevice.DeviceState = AudioDeviceState.NotPresent;
                OnDeviceStateChanged(removedevice);
            }

            foreach (var addedevice in addedevices)
            {
                // The default flag is recomputed with a fresh lookup when the event is raised.
                addedevice.IsDefault = addedevice.DeviceName == GetDefaultAudioInputDevice();
                addedevice.DeviceState = AudioDeviceState.Active;
                OnDeviceStateChanged(addedevice);
            }
        }

        private void RaiseAudioOutputDeviceEvent(List<DeviceInfoArgs> currentOutputDevices)
        {
            if (_previousOutputDevices is null) return;

            var removedevices = _previousOutputDevices.Except(currentOutputDevices, new AudioDeviceComparer()).ToList();
            var addedevices = currentOutputDevices.Except(_previousOutputDevices, new AudioDeviceComparer()).ToList();

            foreach (var removedevice in removedevices)
            {
                removedevice.IsDefault = false;
                removedevice.DeviceState = AudioDeviceState.NotPresent;
                OnDeviceStateChanged(removedevice);
            }

            foreach (var addedevice in addedevices)
            {
                addedevice.IsDefault = addedevice.DeviceName == GetDefaultAudioOutputDevice();
                addedevice.DeviceState = AudioDeviceState.Active;
                OnDeviceStateChanged(addedevice);
            }
        }

        /// <summary>
        /// Task.Run skips the delegate if the token is cancelled before the task starts.
        /// </summary>
        private void StartMonitoring()
        {
            cancellationTokenSource = new CancellationTokenSource();
            monitoringTask = Task.Run(() => WaitForDeviceChanges(cancellationTokenSource.Token), cancellationTokenSource.Token);
        }

        /// <summary>
        /// Cancellation is checked only between waits, which is why Dispose wakes the native wait;
        /// an exception not caused by cancellation is handled as a backend disconnect, and one
        /// after cancellation is dropped.
        /// </summary>
        public void WaitForDeviceChanges(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    Log.Information("Waiting for device change in MacOS.", "WaitForDeviceChanges");
                    MacSoundIOManager.SoundioWaitEvents(soundio);
                }
            }
            catch (Exception ex)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    Log.Information("Error in WaitForDeviceChanges: " + ex.Message, "WaitForDeviceChanges");
                    OnBackendDisconnect(soundio, (int)MacSoundIOManager.SoundIOError.SoundIoErrorBackendDisconnected);
                }
            }
        }

        /// <summary>
        /// Also the native on_backend_disconnect callback; err only picks the logged message and
        /// the soundio argument is not read.
        /// </summary>
        private void OnBackendDisconnect(nint soundio, int err)
        {
            Log.Information("Backend disconnected with error: " + Marshal.PtrToStringAnsi(MacSoundIOManager.SoundioStrerror(err)), "OnBackendDisconnect");
            if (!isReconnecting)
            {
                isReconnecting = true;
                cancellationTokenSource.Cancel();
                // Run on another task because ReconnectBackend waits for the monitoring task,
                // which is this very thread when the call comes from the loop.
                Task.Run(() => ReconnectBackend());
            }
        }

        /// <summary>
        /// A local retry counter gives each disconnect a fresh budget of 5 attempts, 2000 ms apart.
        /// The old context is destroyed only after the cancelled wait loop has left its native wait.
        /// </summary>
        private void ReconnectBackend()
        {
            int retryCount = 0;
            monitoringTask?.Wait();

            while (retryCount < 5)
            {
                Log.Information($"Attempting to reconnect... (Attempt {retryCount + 1})", "ReconnectBackend");
                // The new context has no callbacks written into it; RegisterNotificationClient
                // writes them and starts monitoring again.
                Cleanup();

                // A context that fails to connect is destroyed by Cleanup on the next attempt, or
                // after the last attempt left for Dispose.
                if (InitializeSoundIO())
                {
                    Log.Information("Reconnected successfully.", "ReconnectBackend");
                    isReconnecting = false;
                    RegisterNotificationClient();
                    return;
                }

                retryCount++;
                // A sleep follows every failure, so five failures spend 10000 ms sleeping before
                // giving up.
                Thread.Sleep(2000);
            }

            Log.Information("Failed to reconnect after multiple attempts.", "ReconnectBackend");
            // Lets a later disconnect start a new sequence with a fresh count.
            isReconnecting = false;
        }

        /// <summary>
        /// The zero check makes repeated calls leave the context alone; unlike Dispose, nothing
        /// here stops or waits for the loop.
        /// </summary>
        private void Cleanup()
        {
            if (soundio != IntPtr.Zero)
            {
                MacSoundIOManager.SoundioDisconnect(soundio);
                MacSoundIOManager.SoundioDestroy(soundio);
                soundio = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returns libsoundio's default input name, or an empty string for a negative index or any
        /// exception.
        /// </summary>
        public override string GetDefaultAudioInputDevice()
        {
            try
            {
                int defaultDeviceIndex = MacSoundIOManager.SoundioDefaultInputDeviceIndex(soundio);

                if (defaultDeviceIndex >= 0)
                {
                    IntPtr defaultDevicePtr = MacSoundIOManager.SoundioGetInputDevice(soundio, defaultDeviceIndex);
                    var (deviceName, _) = GetAudioDeviceName(defaultDevicePtr);
                    // Released after its strings are copied into managed memory.
                    MacSoundIOManager.SoundioDeviceUnref(defaultDevicePtr);

                    return deviceName;
                }
                else
                    return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public override string GetDefaultAudioOutputDevice()
        {
            try
            {
                int defaultDeviceIndex = MacSoundIOManager.SoundioDefaultOutputDeviceIndex(soundio);

                if (defaultDeviceIndex >= 0)
                {
                    IntPtr defaultDevicePtr = MacSoundIOManager.SoundioGetOutputDevice(soundio, defaultDeviceIndex);
                    var (deviceName, _) = GetAudioDeviceName(defaultDevicePtr);
                    MacSoundIOManager.SoundioDeviceUnref(defaultDevicePtr);
                    return deviceName;
                }
                else
                    return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies the native device struct and decodes its name and id as UTF-8; the caller holds
        /// and releases the device reference.
        /// </summary>
        private static (string DeviceName, string DeviceID) GetAudioDeviceName(IntPtr devicePtr)
        {
            MacSoundIOManager.SoundIODevice device = Marshal.PtrToStructure<MacSoundIOManager.SoundIODevice>(devicePtr);
            var deviceName = Marshal.PtrToStringUTF8(device.name);
            var deviceID = Marshal.PtrToStringUTF8(device.id);

            return (deviceName, deviceID);
        }

        /// <summary>
        /// Uses libsoundio's id as DeviceID; the default is looked up once per device and matched
        /// by name, so every device sharing that name is marked default.
        /// </summary>
        public override List<DeviceInfoArgs> GetAllAudioInputDevices()
        {
            var devices = new List<DeviceInfoArgs>();
            int recordCount = MacSoundIOManager.SoundioInputDeviceCount(soundio);

            for (int i = 0; i < recordCount; i++)
            {
                IntPtr devicePtr = MacSoundIOManager.SoundioGetInputDevice(soundio, i);
                var (deviceName, deviceID) = GetAudioDeviceName(devicePtr);
                MacSoundIOManager.SoundioDeviceUnref(devicePtr);
                var isDefault = deviceName == GetDefaultAudioInputDevice();

                var deviceInfo = new DeviceInfoArgs(deviceID, deviceName, DeviceType.AudioInput, isDefault, AudioDeviceState.Active);

                devices.Add(deviceInfo);
            }
            return devices;
        }

        public override List<DeviceInfoArgs> GetAllAudioOutputDevices()
        {
            var devices = new List<DeviceInfoArgs>();
            int playbackCount = MacSoundIOManager.SoundioOutputDeviceCount(soundio);
            for (int i = 0; i < playbackCount; i++)
            {
                IntPtr devicePtr = MacSoundIOManager.SoundioGetOutputDevice(soundio, i);
                var (deviceName, deviceID) = GetAudioDeviceName(devicePtr);
                MacSoundIOManager.SoundioDeviceUnref(devicePtr);
                var isDefault = deviceName == GetDefaultAudioOutputDevice();

                var deviceInfo = new DeviceInfoArgs(deviceID, deviceName, DeviceType.AudioOutput, isDefault, AudioDeviceState.Active);

                devices.Add(deviceInfo);
            }

            return devices;
        }

        /// <summary>
        /// Destroys the context if Dispose never ran, without cancelling or waiting for the loop.
        /// </summary>
        ~MacAudioDeviceManager()
        {
            Cleanup();
        }

        public override void Dispose()
        {
            // The wait loop is cancelled and woken, and the context destroyed only after it exits.
            cancellationTokenSource?.Cancel();
            if (soundio != IntPtr.Zero)
                MacSoundIOManager.SoundioWakeup(soundio);
            if (monitoringTask != null)
                Task.WaitAny(monitoringTask);
            Cleanup();
            GC.SuppressFinalize(this);
        }
    }
}
