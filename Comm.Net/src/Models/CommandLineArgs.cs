/*
 * Plain settable holder for user identity, name, avatar, access and refresh tokens, device
 * identifiers and device type, together with an MqttConfiguration for the MQTT client.
 */
using MQTT.Client;

namespace Comm.Net.Models
{
    internal class CommandLineArgs
    {
        public string PwaUserId { get; set; }
        public string PwaMobile { get; set; }
        public string PwaName { get; set; }
        
        public string PwaAvatarUrl { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string DeviceId { get; set; }
        public string UserEncryptedDeviceId { get; set; }
        
        public string UserDeviceIdVersion { get; set; }
        public string DeviceType { get; set; }
        public MqttConfiguration Mqtt { get; set; }
    }
}
