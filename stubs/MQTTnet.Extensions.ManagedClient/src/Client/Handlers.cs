// Stand-in for MQTTnet 3.x's handler interfaces of MQTTnet.Client.Connecting, .Disconnecting and .Receiving
// (not served), as the managed client of this stand-in raises them. The event args are MQTTnet 5's, except
// the received message, whose payload is handed on as bytes as in 3.x.
using System;
using System.Threading.Tasks;

namespace MQTTnet.Client.Connecting
{
    public interface IMqttClientConnectedHandler
    {
        Task HandleConnectedAsync(MqttClientConnectedEventArgs eventArgs);
    }

    public class MqttClientConnectedHandlerDelegate : IMqttClientConnectedHandler
    {
        private readonly Action<MqttClientConnectedEventArgs> _handler;

        public MqttClientConnectedHandlerDelegate(Action<MqttClientConnectedEventArgs> handler) => _handler = handler;

        public Task HandleConnectedAsync(MqttClientConnectedEventArgs eventArgs)
        {
            _handler(eventArgs);
            return Task.CompletedTask;
        }
    }
}

namespace MQTTnet.Client.Disconnecting
{
    public interface IMqttClientDisconnectedHandler
    {
        Task HandleDisconnectedAsync(MqttClientDisconnectedEventArgs eventArgs);
    }

    public class MqttClientDisconnectedHandlerDelegate : IMqttClientDisconnectedHandler
    {
        private readonly Action<MqttClientDisconnectedEventArgs> _handler;

        public MqttClientDisconnectedHandlerDelegate(Action<MqttClientDisconnectedEventArgs> handler) => _handler = handler;

        public Task HandleDisconnectedAsync(MqttClientDisconnectedEventArgs eventArgs)
        {
            _handler(eventArgs);
            return Task.CompletedTask;
        }
    }
}

namespace MQTTnet.Client.Receiving
{
    /// <summary>A received message with its payload as bytes (MQTTnet 5's own carries a sequence).</summary>
    public class ReceivedApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
    }

    public class ReceivedApplicationMessageEventArgs : EventArgs
    {
        public ReceivedApplicationMessage ApplicationMessage { get; set; }
    }

    public interface IMqttApplicationMessageReceivedHandler
    {
        Task HandleApplicationMessageReceivedAsync(ReceivedApplicationMessageEventArgs eventArgs);
    }

    public class MqttApplicationMessageReceivedHandlerDelegate : IMqttApplicationMessageReceivedHandler
    {
        private readonly Action<ReceivedApplicationMessageEventArgs> _handler;

        public MqttApplicationMessageReceivedHandlerDelegate(Action<ReceivedApplicationMessageEventArgs> handler) => _handler = handler;

        public Task HandleApplicationMessageReceivedAsync(ReceivedApplicationMessageEventArgs eventArgs)
        {
            _handler(eventArgs);
            return Task.CompletedTask;
        }
    }
}
