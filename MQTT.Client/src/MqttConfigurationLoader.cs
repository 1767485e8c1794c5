/*
 * Reads broker settings from a config.yaml file, resolved against the process's current working
 * directory, and returns a default-valued configuration when that file does not exist.
 */
using System.IO;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MQTT.Client
{
    public class MqttConfigurationLoader
    {
        public MqttConfiguration LoadMqttConfiguration()
        {
            // Create default configuration
            var configuration = new MqttConfiguration();

            // Check if config.yaml file exists
            if  (!File.Exists("config.yaml")){
                return configuration;
            }

            // Deserialize config.yaml
            var deserializer = new DeserializerBuilder()
                            .WithNamingConvention(CamelCaseNamingConvention.Instance)
                            .Build();
            var yamlstr = File.ReadAllText("config.yaml");
            // YAML keys are matched to properties in camelCase, so a key named port fills Port;
            // keys that are left out keep their default values.
            configuration = deserializer.Deserialize<MqttConfiguration>(yamlstr);

            return configuration; 
        }
    }
}
