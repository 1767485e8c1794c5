/*
 * Root object for the YAML settings file, with one section for each property.
 */
namespace Comm.Net.Configuration
{
    public class Config
    {
        public MqttConfig Mqtt { get; set; }
        public DeviceConfig Device { get; set; }
        public Ffmpeg Ffmpeg { get; set; }
    }
}
