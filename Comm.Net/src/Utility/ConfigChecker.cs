/*
 * Makes sure a device configuration exists. If the config file is missing, or either audio device
 * name in it is null or empty, default audio input and output devices from a platform-specific
 * manager, plus the first camera, are saved through ConfigLoader.
 */
using AudioDevice;
using Comm.Net.Configuration;
using SIPSorceryMedia.FFmpeg;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Comm.Net.Utility
{
    public class ConfigChecker
    {
        static Config _config;
        static IDeviceManager _deviceManager;
        /// <summary>
        /// A present config with both audio names set is left untouched.
        /// </summary>
        public static void CheckConfig()
        {
            if (File.Exists(ConfigLoader.ConfigPath))
            {
                _config = ConfigLoader.LoadConfigFile();
                if (!IsDeviceConfigured())
                {
                    SaveSettings();
                }
            }
            else
            {
                SaveSettings();
            }
        }
        private static bool IsDeviceConfigured()
        {
            // Only the two audio names are checked; an empty video device name does not trigger a
            // re-save.
            if (string.IsNullOrEmpty(_config.Device.AudioInputDeviceName)
                || string.IsNullOrEmpty(_config.Device.AudioOutputDeviceName))
            { return false; }
            return true;
        }

        private static void SaveSettings()
        {
            string videoSourceDevice = string.Empty;
            // Windows uses NDeviceManager, every other platform uses AudioManager.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _deviceManager = new NDeviceManager();
            }
            else
            {
                _deviceManager = new AudioManager();
            }
            // The video source stays empty when no camera is found or the list is null.
            List<Camera> cams = FFmpegCameraManager.GetCameraDevices();

            if (cams != null && cams.Count > 0)
            {
                videoSourceDevice = cams[0].Name;
            }

            DeviceConfig device_config = new DeviceConfig
            {
                AudioInputDeviceName = _deviceManager.GetDefaultAudioInputDevice(),
                AudioOutputDeviceName = _deviceManager.GetDefaultAudioOutputDevice(),
                VideoDeviceSourceName = videoSourceDevice
            };
            // Writes through ConfigLoader only; the cached _config field is not updated with the
            // new values.
            ConfigLoader.SaveDeviceConfiguration(device_config);
        }
    }
}
