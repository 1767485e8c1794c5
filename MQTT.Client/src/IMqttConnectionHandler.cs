using System.Threading.Tasks;

namespace MQTT.Client
{
    public interface IMqttConnectionHandler
    {
        /// <summary>
        /// Connects and starts the auto-reconnecting client; true asks for a persistent
        /// (not clean) session, which needs a configured client id; without one the session is clean.
        /// </summary>
        Task InitializeMqttConnection(bool isPersistence);
    }
}
