/*
 * Reports audio devices appearing and disappearing by polling: a one-second timer reads recording
 * and playback names through SDL2, diffs them against the previous snapshots by DeviceID, and
 * raises DeviceChanged for removals and then additions, inputs before outputs. A libsoundio
 * context answers default-device queries and the public full-list queries, so events carry the
 * SDL2 name as DeviceID while those lists carry libsoundio's id. RegisterNotificationClient must
 * run first to take the snapshots and start the timer. Poll ticks and Cleanup share _lockObject,
 * and a failed wait loop leads to the context being torn down and rebuilt.
 */
using Alpha.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using static SIPSorceryMedia.SDL2.SDL2Helper;

namespace AudioDevice
{
    public class AudioManager : AudioDeviceManager
    {
        /// <summary>
        /// libsoundio context handle; zero after Cleanup or a failed create, and poll ticks skip
        /// while it is zero.
        /// </summary>
        private nint soundio;
        private SoundIOManager.SoundIODeviceChangeCallback deviceChangeCallback;
        private SoundIOManager.SoundIOBackendDisconnectCallback backendDisconnectCallback;
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Set while a reconnect runs, so further disconnect reports do not start another.
        /// </summary>
        private bool isReconnecting = false;
        private readonly object _lockObject = new();
        private System.Threading.Timer DeviceWatcher;
        private const int _maxRetries = 5;
        private const int _delayBetweenRetries = 2000; // in milliseconds

        /// <summary>
        /// Kept across reconnect sequences and reset to zero only after a successful reconnect.
        /// </summary>
        private int _retryCount = 0;

        public AudioManager()
        {
            InitializeSoundIO();
        }
        /// <summary>
        /// On failure soundio is either zero or left created but unconnected and false is returned;
        /// the constructor ignores it, so its callers see only the log entry.
        /// </summary>
        private bool InitializeSoundIO()
        {
            soundio = SoundIOManager.SoundioCreate();
            if (soundio == IntPtr.Zero)
            {
                Log.Information("Out of memory in SoundIO Library.","InitializeSoundIO");
                return false;
            }

            int err = SoundIOManager.SoundioConnect(soundio);
            if (err != 0)
            {
                Log.Information("Error connecting to backend: " + Marshal.PtrToStringAnsi(SoundIOManager.SoundioStrerror(err)), "InitializeSoundIO");
                return false;
            }

            SoundIOManager.SoundioFlushEvents(soundio);
            return true;
        }
        /// <summary>
        /// Snapshots are taken before the timer starts, so its first tick, which fires at once,
        /// raises nothing unless devices changed in the meantime.
        /// </summary>
        public override void RegisterNotificationClient()
        {
            // Initialize the device collections
            var (inputDevices, outputDevices) = GetAllAudioDevices();
            _previousInputDevices = inputDevices;
            _previousOutputDevices = outputDevices;
            StartWatching();
        }

        #region Private SubClasses

        /// <summary>
        /// Uses each SDL2 name as both DeviceID and DeviceName, all marked Active. A null list
        /// leaves that side empty, so the next diff reports every previous device on that side as
        /// removed.
        /// </summary>
        private (List<DeviceInfoArgs> InputDevices, List<DeviceInfoArgs> OutputDevices) GetAllAudioDevices()
        {
            var InputDevices = new List<DeviceInfoArgs>();
            var OutputDevices = new List<DeviceInfoArgs>();

            var InputDevicelist = SIPSorceryMedia.SDL2.SDL2Helper.GetAudioRecordingDevices();
            var OutputDevicelist = SIPSorceryMedia.SDL2.SDL2Helper.GetAudioPlaybackDevices();

            if (InputDevicelist != null)
            {
                foreach (var deviceName in InputDevicelist)
                {
                    // One default lookup per device; a device is default only when its SDL2 name
                    // equals libsoundio's default device name.
                    var isDefault = deviceName == this.GetDefaultAudioInputDevice();
                    var devInfo = new DeviceInfoArgs(deviceName, deviceName, DeviceType.AudioInput, isDefault, AudioDeviceState.Active);
                    InputDevices.Add(devInfo);
                }
            }

            if (OutputDevicelist != null)
            {
                foreach (var deviceName in OutputDevicelist)
                {
                    var isDefault = deviceName == this.GetDefaultAudioOutputDevice();
                    var devInfo = new DeviceInfoArgs(deviceName, deviceName, DeviceType.AudioOutput, isDefault, AudioDeviceState.Active);
                    OutputDevices.Add(devInfo);
                }
            }

            return (InputDevices, OutputDevices);
        }

        private void StartWatching()
        {
            // Due time 0 runs the first tick at once, then every 1000 ms on a thread-pool thread.
            DeviceWatcher = new Timer(OnDevicesChange, null, 0, 1000); // Check every second
        }

        public void StopWatching()
        {
            // Dispose does not wait for a tick that is already running; Cleanup's lock does.
            DeviceWatcher?.Change(Timeout.Infinite, Timeout.Infinite);
            DeviceWatcher?.Dispose();
        }

        private void OnDevicesChange(Object state)
        {
            // Ticks queue here behind a slow tick or behind Cleanup, and each diffs against the
            // snapshots the previous tick stored.
            lock (_lockObject)
            {
                // Skips until snapshots exist, and while the handle is zero, as between Cleanup
                // and a new context.
                if (_previousInputDevices == null || _previousOutputDevices == null || soundio == IntPtr.Zero)
                    return;

                // libsoundio refreshes its devices, and so the defaults, only when its events are flushed.
                SoundIOManager.SoundioFlushEvents(soundio);
                var (currentInputDevices, currentOutputDevices) = GetAllAudioDevices();
                RaiseAudioInputDeviceEvent(currentInputDevices);
                RaiseAudioOutputDeviceEvent(currentOutputDevices);

                // Stored after both diffs, so the objects just updated for added devices become
                // the next baseline.
                _previousInputDevices = currentInputDevices;
                _previousOutputDevices = currentOutputDevices;
            }
        }

        /// <summary>
        /// Example: previous A, B and current B, C raise A as NotPresent, then C as Active; B
        /// raises nothing even if it became the default, so a change of default alone is never
        /// reported.
        /// </summary>
        private void RaiseAudioInputDeviceEvent(List<DeviceInfoArgs> currentInputDevices)
        {
            if (_previousInputDevices is null) return;

            // Except returns distinct items, so duplicate IDs give one event; removed records are
            // the old snapshot's objects, changed in place before raising.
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
                addedevice.IsDefault = addedevice.DeviceName == this.GetDefaultAudioInputDevice();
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
                addedevice.IsDefault = addedevice.DeviceName == this.GetDefaultAudioOutputDevice();
                addedevice.DeviceState = AudioDeviceState.Active;
                OnDeviceStateChanged(addedevice);
            }
        }

        #endregion

        #region Default Audio Input and Ouput Devices

        /// <summary>
        /// Returns libsoundio's default input name, or an empty string for a negative default index
        /// or any exception.
        /// </summary>
        public override string GetDefaultAudioInputDevice()
        {
            try
            {
                // Get the default recording device
                int defaultDeviceIndex = SoundIOManager.SoundioDefaultInputDeviceIndex(soundio);

                if (defaultDeviceIndex < 0)
                    return string.Empty;

                IntPtr defaultDevicePtr = SoundIOManager.SoundioGetInputDevice(soundio, defaultDeviceIndex);
                var (deviceName, _) = GetAudioDeviceName(defaultDevicePtr);
                // Unref follows the copy into managed strings, which no longer depend on the
                // native device.
                SoundIOManager.SoundioDeviceUnref(defaultDevicePtr);

                return deviceName;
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
                // Get the default playback device
                int defaultDeviceIndex = SoundIOManager.SoundioDefaultOutputDeviceIndex(soundio);

                if (defaultDeviceIndex < 0)
                    return string.Empty;

                IntPtr defaultDevicePtr = SoundIOManager.SoundioGetOutputDevice(soundio, defaultDeviceIndex);
                var (deviceName, _) = GetAudioDeviceName(defaultDevicePtr);
                SoundIOManager.SoundioDeviceUnref(defaultDevicePtr);

                return deviceName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies the native device struct and decodes its name and id as UTF-8; the caller still
        /// holds and releases the device reference.
        /// </summary>
        private static (string DeviceName, string DeviceID) GetAudioDeviceName(IntPtr devicePtr)
        {
            SoundIOManager.SoundIODevice device = Marshal.PtrToStructure<SoundIOManager.SoundIODevice>(devicePtr);
            var deviceName = Marshal.PtrToStringUTF8(device.name);
            var deviceID = Marshal.PtrToStringUTF8(device.id);

            return (deviceName, deviceID);
        }

        #endregion

        /// <summary>
        /// Lists devices straight from libsoundio with its id as DeviceID, unlike the SDL2
        /// snapshots that events come from; n devices cost n default lookups.
        /// </summary>
        public override List<DeviceInfoArgs> GetAllAudioInputDevices()
        {
            var devices = new List<DeviceInfoArgs>();
            int recordCount = SoundIOManager.SoundioInputDeviceCount(soundio);

            for (int i = 0; i < recordCount; i++)
            {
                IntPtr devicePtr = SoundIOManager.SoundioGetInputDevice(soundio, i);

                var (deviceName, deviceID) = GetAudioDeviceName(devicePtr);
                SoundIOManager.SoundioDeviceUnref(devicePtr);
                // Compared by name, so every device sharing the default's name is marked default.
                var isDefault = deviceName == GetDefaultAudioInputDevice();

                var deviceInfo = new DeviceInfoArgs(deviceID, deviceName, DeviceType.AudioInput, isDefault, AudioDeviceState.Active);

                devices.Add(deviceInfo);
            }
            return devices;
        }

        public override List<DeviceInfoArgs> GetAllAudioOutputDevices()
        {
            var devices = new List<DeviceInfoArgs>();
            int playbackCount = SoundIOManager.SoundioOutputDeviceCount(soundio);

            for (int i = 0; i < playbackCount; i++)
            {
                IntPtr devicePtr = SoundIOManager.SoundioGetOutputDevice(soundio, i);

                var (deviceName, deviceID) = GetAudioDeviceName(devicePtr);
                SoundIOManager.SoundioDeviceUnref(devicePtr);
                var isDefault = deviceName == GetDefaultAudioOutputDevice();

                var deviceInfo = new DeviceInfoArgs(deviceID, deviceName, DeviceType.AudioOutput, isDefault, AudioDeviceState.Active);

                devices.Add(deviceInfo);
            }

            return devices;
        }

        /// <summary>
        /// Task.Run skips the delegate if the token is already cancelled when the task would start.
        /// </summary>
        private void StartMonitoring()
        {
            cancellationTokenSource = new CancellationTokenSource();
            Task.Run(() => WaitForDeviceChanges(cancellationTokenSource.Token), cancellationTokenSource.Token);
        }

        /// <summary>
        /// Cancellation is checked only between waits, so a stop takes effect once the current wait
        /// returns; an exception not caused by cancellation is handled as a backend disconnect.
        /// </summary>
        public void WaitForDeviceChanges(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    SoundIOManager.SoundioWaitEvents(soundio);
                }
            }
            catch (Exception ex)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    Log.Information("Error in WaitForDeviceChanges: " + ex.Message, "WaitForDeviceChanges");
                    // The backend-disconnected code is passed only so that a message can be looked
                    // up for the log.
                    OnBackendDisconnect(soundio, (int)SoundIOManager.SoundIOError.SoundIoErrorBackendDisconnected);
                }
            }
        }

        /// <summary>
        /// Logs err's message, cancels the wait loop and starts one background reconnect; the
        /// soundio argument is not read.
        /// </summary>
        private void OnBackendDisconnect(nint soundio, int err)
        {
            Log.Information("Backend disconnected with error: " + Marshal.PtrToStringAnsi(SoundIOManager.SoundioStrerror(err)), "OnBackendDisconnect");

            if (!isReconnecting)
            {
                isReconnecting = true;
                cancellationTokenSource.Cancel();
                Task.Run(() => ReconnectBackend());
            }
        }

        private void ReconnectBackend()
        {
            while (_retryCount < _maxRetries)
            {
                Log.Information($"Attempting to reconnect... (Attempt {_retryCount + 1})", "ReconnectBackend");
                // Cleanup also stops the poll timer, so it is started again after reconnecting.
                Cleanup();

                // Only a context whose connect call succeeded counts as reconnected.
                if (InitializeSoundIO())
                {
                    Log.Information("Reconnected successfully.", "ReconnectBackend");
                    isReconnecting = false;
                    _retryCount = 0; // Reset retry count on successful reconnect
                    // The pre-disconnect snapshots are kept, so the first tick on the new context
                    // reports devices added or removed during the outage.
                    StartMonitoring();
                    StartWatching();
                    return;
                }

                // A sleep follows each failure, so five failures spend 10000 ms sleeping before
                // giving up.
                _retryCount++;
                Thread.Sleep(_delayBetweenRetries);
            }

            Log.Information("Failed to reconnect after multiple attempts.", "ReconnectBackend");
            // Lets a later disconnect start another sequence, which continues from _retryCount as
            // it stands.
            isReconnecting = false;
        }

        /// <summary>
        /// Stops polling, then under the lock waits out any running tick before destroying the
        /// context; the zero check makes repeated calls leave the context alone.
        /// </summary>
        private void Cleanup()
        {
            StopWatching();
            lock (_lockObject)
            {
                if (soundio != IntPtr.Zero)
                {
                    SoundIOManager.SoundioDisconnect(soundio);
                    SoundIOManager.SoundioDestroy(soundio);
                    soundio = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Destroys the context if Dispose never ran.
        /// </summary>
        ~AudioManager()
        {
            Cleanup();
        }

        /// <summary>
        /// Frees the timer and context now, leaving nothing for the finalizer.
        /// </summary>
        public override void Dispose()
        {
            Cleanup();
            GC.SuppressFinalize(this);
        }
    }
}
