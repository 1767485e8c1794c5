/*
 * Chosen audio and video device names, stored as the YAML device section.
 */
namespace Comm.Net.Configuration
{
    public class DeviceConfig
    {
        public string AudioInputDeviceName { get; set; }
        public string AudioOutputDeviceName { get; set; }
        public string VideoDeviceSourceName { get; set; }
    }
}
