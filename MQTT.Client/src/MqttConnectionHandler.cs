/*
 * Wraps an MQTTnet managed client. InitializeMqttConnection builds TCP or WebSocket options from
 * the injected configuration, creates the client, wires its connected, disconnected and message
 * callbacks to this class's events, and then starts it. Stop, publish and subscribe all act on the
 * client stored in _client, so they depend on InitializeMqttConnection having run first. Received
 * messages reach subscribers as a topic plus raw payload bytes.
 */
using MQTTnet;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using System;
using System.Threading.Tasks;

namespace MQTT.Client
{
    public class MqttConnectionHandler : IMqttConnectionHandler
    {
        private IManagedMqttClient _client;
        private readonly MqttConfiguration _config;

        public event EventHandler<MqttMessageReceiveEventArgs> MQTT_MESSAGE_RECEIVED;
        public event EventHandler<EventArgs> MQTT_CONNECTED;
        public event EventHandler<DisconnectedEventArgs> MQTT_DISCONNECTED;

        public MqttConnectionHandler(MqttConfiguration config)
        {
            _config = config;
        }

        public async Task InitializeMqttConnection(bool isPersistence)
        {
            await ConnectAsync(isPersistence);
        }
        private async Task ConnectAsync(bool isPersistence)
        {
             // IsTcp picks the builder: a TCP server, or a WebSocket server with the configured path.
             var managedOptions = _config.IsTcp ? LoadTcpConfig(isPersistence) : LoadWebSocketConfig(isPersistence);

            //create new client
            _client = new MqttFactory().CreateManagedMqttClient();

            // Handlers are attached before StartAsync because the managed client may connect as
            // soon as it starts.
            DefinedMqttCommunicationEvents(_client);

            //connect to server with configuration
            await _client.StartAsync(managedOptions);
        }

        /// <summary>
        /// A clean session is turned off only when persistence is requested and MqttClient is
        /// non-empty. For example, isPersistence true with an empty client id still yields a clean
        /// session, and isPersistence false always does. Port is narrowed from long to int.
        /// </summary>
        private ManagedMqttClientOptions LoadTcpConfig(bool isPersistence) {
             //TCP and WebSocket
            var builder = new MqttClientOptionsBuilder()
                        .WithClientId(_config.MqttClient)
                        .WithCredentials(_config.User , _config.Password)
                        .WithTcpServer(_config.Url, (int)_config.Port)
                        .WithKeepAlivePeriod(TimeSpan.FromSeconds(_config.BrokerKeepAlivePeriod))
                        .WithCleanSession(!isPersistence || string.IsNullOrEmpty(_config.MqttClient));

             // Ssl only adds TLS to the same builder; host, credentials, keepalive and session
             // flags stay as configured above.
             var options = ( _config.Ssl ? builder.WithTls().Build() : builder.Build());

             //managed options; the keepalive is set on the client options above
             return new ManagedMqttClientOptionsBuilder()
                        .WithClientOptions(options)
                        .Build();
        }

       private ManagedMqttClientOptions LoadWebSocketConfig(bool isPersistence) {
             //TCP and WebSocket
            var builder = new MqttClientOptionsBuilder()
                        .WithClientId(_config.MqttClient)
                        .WithCredentials(_config.User , _config.Password)
                        .WithWebSocketServer($"{_config.Url}:{_config.Port}{_config.ServerPath}", null)
                        .WithKeepAlivePeriod(TimeSpan.FromSeconds(_config.BrokerKeepAlivePeriod))
                        .WithCleanSession(!isPersistence || string.IsNullOrEmpty(_config.MqttClient));

             var options = ( _config.Ssl ? builder.WithTls().Build() : builder.Build());

             //managed options; the keepalive is set on the client options above
             return new ManagedMqttClientOptionsBuilder()
                        .WithClientOptions(options)
                        .Build();
        }

        private void DefinedMqttCommunicationEvents(IManagedMqttClient client) 
        {
            client.UseConnectedHandler(e => 
            {
                MQTT_CONNECTED?.Invoke(this, EventArgs.Empty);
            });

            // The library's reason and exception are copied into this project's
            // DisconnectedEventArgs, so subscribers see them without handling the library's own
            // event args.
            client.UseDisconnectedHandler(e => 
            {
                MQTT_DISCONNECTED?.Invoke(this, new DisconnectedEventArgs
                {
                    Reason = e.Reason,
                    Exception = e.Exception
                });
            });

            // The payload is passed on as bytes without decoding it to text; the Topic tells
            // subscribers which topic the message arrived on.
            client.UseApplicationMessageReceivedHandler(e =>
            {
                MQTT_MESSAGE_RECEIVED?.Invoke(this, new MqttMessageReceiveEventArgs
                {
                    Topic = e.ApplicationMessage.Topic,
                    Messages = e.ApplicationMessage.Payload
                });
            });
        }

        /// <summary>
        /// Stops the client and then disposes it. Using the instance again needs another
        /// InitializeMqttConnection call, which creates a new client.
        /// </summary>
        public async Task Stop()
        {
            await _client.StopAsync();
            _client.Dispose();
        }

        public async Task PublishMessageAsync(string topic, string payload) 
        {
            // Publishing always uses QoS 1 (at least once); the configured QosLevel applies only
            // to SubscribeAsync.
            await _client.PublishAsync(topic, payload, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce);
        }

        public async Task SubscribeAsync(string topic)
        {
            await _client.SubscribeAsync(topic, _config.QosLevel);
        }
    }

    public class MqttMessageReceiveEventArgs : EventArgs
    {
        public string Topic { get; set; }
        public byte[] Messages { get; set; }
    }

    /// <summary>
    /// Carries the disconnect reason and exception, if any, from the client's disconnected
    /// callback.
    /// </summary>
    public class DisconnectedEventArgs : EventArgs
    {
        public MqttClientDisconnectReason Reason { get; set; }
        public Exception Exception { get; set; }
    }
}
