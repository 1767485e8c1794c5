// Stand-in for MQTTnet.Extensions.ManagedClient 3.x's ManagedMqttClient (not served), over an MQTTnet 5
// client: connects in the background and reconnects every AutoReconnectDelay; remembers subscriptions and
// sends them on every connect; queues publishes made while disconnected and sends them once connected.
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Receiving;
using MQTTnet.Protocol;

namespace MQTTnet.Extensions.ManagedClient
{
    public class ManagedMqttClient : IManagedMqttClient
    {
        private readonly IMqttClient _client;
        private readonly object _sync = new();
        private readonly Dictionary<string, MqttQualityOfServiceLevel> _subscriptions = new();
        private readonly HashSet<string> _unsentSubscriptions = new();
        private readonly Queue<MqttApplicationMessage> _outbox = new();
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private CancellationTokenSource _stop;
        private Task _maintainTask;
        private TaskCompletionSource _connectionLost;

        public IMqttClientConnectedHandler ConnectedHandler { get; set; }
        public IMqttClientDisconnectedHandler DisconnectedHandler { get; set; }
        public IMqttApplicationMessageReceivedHandler ApplicationMessageReceivedHandler { get; set; }

        public ManagedMqttClient(IMqttClient client)
        {
            _client = client;
            _client.DisconnectedAsync += e =>
            {
                _connectionLost?.TrySetResult();
                return DisconnectedHandler?.HandleDisconnectedAsync(e) ?? Task.CompletedTask;
            };
            _client.ApplicationMessageReceivedAsync += e =>
            {
                var message = new ReceivedApplicationMessage
                {
                    Topic = e.ApplicationMessage.Topic,
                    Payload = e.ApplicationMessage.Payload.ToArray()
                };
                return ApplicationMessageReceivedHandler?.HandleApplicationMessageReceivedAsync(
                    new ReceivedApplicationMessageEventArgs { ApplicationMessage = message }) ?? Task.CompletedTask;
            };
        }

        public Task StartAsync(ManagedMqttClientOptions options)
        {
            if (_maintainTask != null)
                throw new InvalidOperationException("The managed client is already started.");
            _stop = new CancellationTokenSource();
            _maintainTask = Task.Run(() => MaintainConnectionAsync(options, _stop.Token));
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            if (_maintainTask == null)
                return;
            _stop.Cancel();
            await _maintainTask;
            _maintainTask = null;
            if (_client.IsConnected)
                await _client.DisconnectAsync(new MqttClientDisconnectOptionsBuilder().Build());
        }

        /// <summary>
        /// Unlike the managed client of 3.x, whose PublishAsync only queues the message for a
        /// background publishing loop and returns at once, this one also sends the queue within the
        /// call while connected. The returned task therefore ends only when the queue is drained or
        /// the connection drops, after any send already running on _sendLock.
        /// </summary>
        public Task PublishAsync(MqttApplicationMessage message)
        {
            lock (_sync)
                _outbox.Enqueue(message);
            return SendPendingAsync();
        }

        /// <summary>
        /// In 3.x, SubscribeAsync only records the topic and signals its connection loop to send
        /// it. Here the sending happens within the call while connected, so the returned task waits
        /// for it.
        /// </summary>
        public Task SubscribeAsync(string topic, MqttQualityOfServiceLevel qualityOfServiceLevel)
        {
            lock (_sync)
            {
                _subscriptions[topic] = qualityOfServiceLevel;
                _unsentSubscriptions.Add(topic);
            }
            return SendPendingAsync();
        }

        private async Task MaintainConnectionAsync(ManagedMqttClientOptions options, CancellationToken stop)
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    _connectionLost = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    var result = await _client.ConnectAsync(options.ClientOptions, stop);
                    lock (_sync)
                        _unsentSubscriptions.UnionWith(_subscriptions.Keys);
                    await SendPendingAsync();
                    try
                    {
                        if (ConnectedHandler != null)
                            await ConnectedHandler.HandleConnectedAsync(new MqttClientConnectedEventArgs(result));
                    }
                    catch (Exception)
                    {
                        // A failing handler does not end the connection.
                    }
                    await _connectionLost.Task.WaitAsync(stop);
                    continue; // dropped: the first attempt is made at once
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception)
                {
                    // Broker unreachable or refused: tried again after the delay.
                }
                try
                {
                    await Task.Delay(options.AutoReconnectDelay, stop);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Sends the subscriptions not yet sent on this connection, then the queued messages. What fails
        /// because the connection is gone stays for the next connect; what the connected client refuses is
        /// dropped.
        /// </summary>
        private async Task SendPendingAsync()
        {
            await _sendLock.WaitAsync();
            try
            {
                while (_client.IsConnected)
                {
                    string topic;
                    var qos = MqttQualityOfServiceLevel.AtMostOnce;
                    MqttApplicationMessage message = null;
                    lock (_sync)
                    {
                        topic = _unsentSubscriptions.FirstOrDefault();
                        if (topic != null)
                            qos = _subscriptions[topic];
                        else if (!_outbox.TryPeek(out message))
                            return;
                    }
                    try
                    {
                        if (topic != null)
                            await _client.SubscribeAsync(topic, qos);
                        else
                            await _client.PublishAsync(message);
                    }
                    catch (Exception) when (!_client.IsConnected)
                    {
                        return;
                    }
                    catch (Exception)
                    {
                    }
                    lock (_sync)
                    {
                        if (topic != null)
                            _unsentSubscriptions.Remove(topic);
                        else
                            _outbox.Dequeue();
                    }
                }
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public void Dispose()
        {
            _stop?.Cancel();
            _client.Dispose();
        }
    }
}
