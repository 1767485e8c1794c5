/*
 * Reads and writes the user's YAML settings file and loads JSON app settings into Globals. The
 * YAML file lives in an app-named folder under the user profile. When that folder does not exist
 * yet, Init must run before the first LoadConfigFile, whose first run writes a default file there.
 * Each save method reloads the whole file, replaces one section and rewrites it, so the other
 * sections keep their stored values.
 */
using System;
using System.IO;
using System.Reflection;
using Alpha.Logging;
using Microsoft.Extensions.Configuration;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Comm.Net.Configuration
{
    public class ConfigLoader
    {
        public delegate void DeviceConfigSavedEventHandler(object? sender, EventArgs e);

        /// <summary>
        /// Path.Combine keeps the forward slash inside the second part, so the file sits one folder
        /// below the profile.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            $"{Globals.AppName}/config.yaml");

        /// <summary>
        /// Raised with a null sender, and only after the device section has been written.
        /// </summary>
        public static event DeviceConfigSavedEventHandler DeviceConfigSaved;

        public static void Init()
        {
            Directory.CreateDirectory(Directory.GetParent(ConfigPath)!.FullName);
        }

        public static Config LoadConfigFile()
        {
            Log.Information($"Config Path: {ConfigPath}", nameof(LoadConfigFile));
            if (!File.Exists(ConfigPath))
            {
                CreateConfigFile(ConfigPath);
            }

            return ReadConfigFile(ConfigPath);
        }

        static Config ReadConfigFile(string yamlLocation)
        {
            // Camel case maps a property such as AudioInputDeviceName to the YAML key
            // audioInputDeviceName, and the serializers use the same convention, so round trips
            // match.
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance).Build();

            var yamlString = File.ReadAllText(yamlLocation);
            return deserializer.Deserialize<Config>(yamlString);
        }

        static void CreateConfigFile(string yamlLocation)
        {
            var serializer = new SerializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();

            // The default file has empty device and MQTT sections and fixed FFmpeg library paths.
            var config = new Config
            {
                Device = new DeviceConfig(),
                Ffmpeg = new Ffmpeg
                {
                    MacPath = "/usr/local/opt/ffmpeg@4/lib",
                    LinuxPath = "/usr/lib/x86_64-linux-gnu",
                },
                Mqtt = new MqttConfig(),
            };

            var yaml = serializer.Serialize(config);
            File.WriteAllText(yamlLocation, yaml);
        }

        public static void SaveDeviceConfiguration(DeviceConfig device)
        {
            var serializer = new SerializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();

            // Loading first keeps the Mqtt and Ffmpeg sections as they are on disk, and it also
            // creates the file if it is missing.
            var config = LoadConfigFile();

            config.Device = device;

            var yaml = serializer.Serialize(config);
            File.WriteAllText(ConfigPath, yaml);
            DeviceConfigSaved?.Invoke(null, EventArgs.Empty);
        }

        public static void SaveMqttConfiguration(MqttConfig mqtt)
        {
            var serializer = new SerializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();

            var config = LoadConfigFile();

            // Unlike a device save, this raises no event.
            config.Mqtt = mqtt;

            var yaml = serializer.Serialize(config);
            File.WriteAllText(ConfigPath, yaml);
        }

        public static void LoadConfig(string environmentName)
        {
            string? appSettingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            Log.Information($"App setting path: {appSettingPath}", nameof(LoadConfig));

            // Later sources override earlier ones, so environment variables win over both JSON
            // files; appsettings.json must exist or Build throws.
            var builder = new ConfigurationBuilder()
                .SetBasePath(appSettingPath)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile($"appsettings.{environmentName}.json", optional: true)
                .AddEnvironmentVariables();

            IConfiguration configuration = builder.Build();
            var api_url = configuration.GetSection("LORDEZO").Value;
            // A missing Port key gives null and int.Parse throws, so LoadConfig fails before any
            // Globals value is changed.
            var portNumber =  int.Parse(configuration.GetSection("Port").Value!);

            Globals.LORDEZO = api_url;
            Globals.Port = portNumber;

            Log.Information($"LORDEZO_URL: {api_url}", nameof(LoadConfig));
            Log.Information($"App running in Port: {portNumber}", nameof(LoadConfig));
        }
    }
}
