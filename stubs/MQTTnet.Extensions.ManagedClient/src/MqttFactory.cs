// Stand-in for MQTTnet 3.x's MqttFactory (not served): creates the managed client of this stand-in over an
// MQTTnet 5 client.
using MQTTnet.Extensions.ManagedClient;

namespace MQTTnet
{
    public class MqttFactory
    {
        public IManagedMqttClient CreateManagedMqttClient()
        {
            return new ManagedMqttClient(new MqttClientFactory().CreateMqttClient());
        }
    }
}
