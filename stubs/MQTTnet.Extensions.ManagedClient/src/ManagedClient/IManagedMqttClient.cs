// Stand-in for MQTTnet.Extensions.ManagedClient 3.x (not served): the managed client's surface that the
// callers use, plus the extension calls of 3.x (Use*Handler, PublishAsync(topic, payload, qos)).
using System;
using System.Threading.Tasks;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Receiving;
using MQTTnet.Protocol;

namespace MQTTnet.Extensions.ManagedClient
{
    public interface IManagedMqttClient : IDisposable
    {
        IMqttClientConnectedHandler ConnectedHandler { get; set; }
        IMqttClientDisconnectedHandler DisconnectedHandler { get; set; }
        IMqttApplicationMessageReceivedHandler ApplicationMessageReceivedHandler { get; set; }

        /// <summary>Starts connecting in the background and keeps the connection up until StopAsync.</summary>
        Task StartAsync(ManagedMqttClientOptions options);
        Task StopAsync();
        /// <summary>Queues the message; it is sent now if connected, else on the next connect.</summary>
        Task PublishAsync(MqttApplicationMessage message);
        /// <summary>Remembers the subscription; it is sent now if connected and again on every connect.</summary>
        Task SubscribeAsync(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel);
    }

    public static class ManagedMqttClientExtensions
    {
        public static IManagedMqttClient UseConnectedHandler(this IManagedMqttClient client, Action<MqttClientConnectedEventArgs> handler)
        {
            client.ConnectedHandler = new MqttClientConnectedHandlerDelegate(handler);
            return client;
        }

        public static IManagedMqttClient UseDisconnectedHandler(this IManagedMqttClient client, Action<MqttClientDisconnectedEventArgs> handler)
        {
            client.DisconnectedHandler = new MqttClientDisconnectedHandlerDelegate(handler);
            return client;
        }

        public static IManagedMqttClient UseApplicationMessageReceivedHandler(this IManagedMqttClient client,
            Action<ReceivedApplicationMessageEventArgs> handler)
        {
            client.ApplicationMessageReceivedHandler = new MqttApplicationMessageReceivedHandlerDelegate(handler);
            return client;
        }

        public static Task PublishAsync(this IManagedMqttClient client, string topic, string payload,
            MqttQualityOfServiceLevel qualityOfServiceLevel)
        {
            return client.PublishAsync(new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(qualityOfServiceLevel)
                .Build());
        }
    }
}
