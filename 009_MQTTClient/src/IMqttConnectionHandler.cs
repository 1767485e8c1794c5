using System.Threading.Tasks;

namespace MQTT.Client
{
    public interface IMqttConnectionHandler
    {
        /// <summary>
        /// Connects and starts the auto-reconnecting client; true passes clean-session through.
        /// </summary>
        Task InitializeMqttConnection(bool isPersistence);
    }
}
