/*
 * Detects camera changes by polling. RegisterNotificationClient takes a snapshot and starts a
 * timer that calls OnDevicesChange every second. Each tick lists the cameras again, diffs them
 * against the snapshot with AudioDeviceComparer, and raises DeviceChanged with NotPresent for each
 * removed camera and Active for each added one. The lock keeps ticks from overlapping, and
 * StopWatching or Dispose halts the timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using SIPSorceryMedia.FFmpeg;

namespace AudioDevice
{
    public class VideoDeviceManager : IDisposable
    {
        private Timer DeviceWatcher;

        private readonly object _lockObject = new object();
        private List<DeviceInfoArgs> _previousCameras;

        public event EventHandler<DeviceInfoArgs> DeviceChanged;

        public void RegisterNotificationClient()
        {
            _previousCameras = GetAllCamera();
            StartWatching();
        }

        private List<DeviceInfoArgs> GetAllCamera()
        {
            List<DeviceInfoArgs> allCameras = new List<DeviceInfoArgs>();
            List<Camera> cameras = FFmpegCameraManager.GetCameraDevicesForWatcher();
            // A null list yields an empty one, so every camera in the previous snapshot is then
            // reported as removed.
            if (cameras != null)
            {
                foreach (Camera camera in cameras)
                {
                     // A camera's Name serves as both id and name, and every listed camera starts
                     // as Active and not default.
                     DeviceInfoArgs args = new DeviceInfoArgs(camera.Name, camera.Name, DeviceType.Video, false, AudioDeviceState.Active);
                    allCameras.Add(args);
                }
            }

            return allCameras;
        }

        private void StartWatching()
        {
            // A due time of 0 makes the first tick run right after registration, then every 1000
            // ms.
            DeviceWatcher = new Timer(OnDevicesChange, null, 0, 1000);
        }

        public void StopWatching()
        {
            DeviceWatcher?.Change(Timeout.Infinite, Timeout.Infinite);
            DeviceWatcher?.Dispose();
        }

        public void OnDevicesChange(object state)
        {
            lock (_lockObject)
            {
                List<DeviceInfoArgs> cameras = GetAllCamera();
                // Without a snapshot the fresh list is discarded and nothing is raised; the
                // snapshot is set by RegisterNotificationClient before the timer starts.
                if (_previousCameras == null)
                    return;

                var removedCameras = _previousCameras.Except(cameras, new AudioDeviceComparer()).ToList();
                var addedCameras = cameras.Except(_previousCameras, new AudioDeviceComparer()).ToList();

                foreach (var removedCamera in removedCameras)
                {
                    removedCamera.DeviceState = AudioDeviceState.NotPresent;
                    OnDeviceStateChanged(removedCamera);
                }
                foreach (var addedCamera in addedCameras)
                {
                    addedCamera.DeviceState = AudioDeviceState.Active;
                    OnDeviceStateChanged(addedCamera);
                }
                // The new list becomes the snapshot, so each appearance or disappearance is
                // reported once.
                _previousCameras = cameras;
            }
        }

        protected virtual void OnDeviceStateChanged(DeviceInfoArgs e)
        {
            DeviceChanged?.Invoke(this, e);
        }

        public void Dispose()
        {
            StopWatching();
            GC.SuppressFinalize(this);
        }
    }
}
