/*
 * Runs MQTT.Client's MqttConnectionHandler against mosquitto. The tests cover delivery, Stop, a
 * broker that dies and comes back, persistent sessions across TCP and websockets, and
 * MqttService's group-share event. Client turns the handler's events into awaitable semaphores and
 * a message queue, and Start connects and subscribes the way the app does. LoadFrom reads a
 * folder's config.yaml, and AppConfig copies it into the shape the app uses. Topics carry a fresh
 * Guid, so runs sharing the broker never see each other's messages.
 */
using System.Diagnostics;
using System.Text;
using System.Threading.Channels;
using MQTT.Client;
using Xunit;

namespace CommNet.Tests.Mqtt;

/// <summary>
/// MQTT.Client's MqttConnectionHandler driven as MqttService drives it (connect and subscribe started together,
/// isPersistence true) against mosquitto, with the settings of the config.yaml shipped beside the program.
/// </summary>
[Collection("Mqtt")]
public class MqttConnectionHandlerTests
{
    /// <summary>
    /// The limit for every wait in this class: connect, disconnect, message and group events.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Serialises LoadFrom, because it changes the process-wide working folder.
    /// </summary>
    private static readonly object WorkingFolderLock = new();

    /// <summary>
    /// A semaphore starts at 0 and is released once per event, so each MQTT_CONNECTED or
    /// MQTT_DISCONNECTED can be awaited once, including a raise from before the wait began.
    /// Messages queue in the unbounded channel until read.
    /// </summary>
    private sealed class Client
    {
        public readonly MqttConnectionHandler Handler;
        public readonly SemaphoreSlim Connected = new(0), Disconnected = new(0);
        public readonly Channel<MqttMessageReceiveEventArgs> Received = Channel.CreateUnbounded<MqttMessageReceiveEventArgs>();

        public Client(MqttConfiguration config)
        {
            Handler = new MqttConnectionHandler(config);
            Handler.MQTT_CONNECTED += (_, _) => Connected.Release();
            Handler.MQTT_DISCONNECTED += (_, _) => Disconnected.Release();
            Handler.MQTT_MESSAGE_RECEIVED += (_, e) => Received.Writer.TryWrite(e);
        }

        public async Task<MqttMessageReceiveEventArgs> NextMessage()
        {
            // Without a message within Wait, ReadAsync throws OperationCanceledException and fails
            // the test.
            using var cts = new CancellationTokenSource(Wait);
            return await Received.Reader.ReadAsync(cts.Token);
        }
    }

    private static async Task<Client> Start(MqttConfiguration config, string topic)
    {
        var client = new Client(config);
        // Connect and subscribe are started together, as MqttService does. The test then waits for
        // MQTT_CONNECTED itself.
        await Task.WhenAll(client.Handler.InitializeMqttConnection(true), client.Handler.SubscribeAsync(topic));
        Assert.True(await client.Connected.WaitAsync(Wait), "MQTT_CONNECTED not raised");
        return client;
    }

    private static MqttConfiguration LoadFrom(string folder)
    {
        // The loader reads ./config.yaml; the working folder is process-wide, so it is switched only briefly.
        lock (WorkingFolderLock)
        {
            string previous = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try
            {
                return new MqttConfigurationLoader().LoadMqttConfiguration();
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
        }
    }

    // As AudioCallViewModel.ConnectToGlobalMQTT builds it from Globals.MqttConfiguration.
    private static MqttConfiguration AppConfig(MqttConfiguration loaded, string topic) => new()
    {
        Url = loaded.Url, ServerPath = loaded.ServerPath, Port = loaded.Port, MqttClient = loaded.MqttClient,
        User = loaded.User, Password = loaded.Password, BrokerKeepAlivePeriod = 10, Ssl = loaded.Ssl,
        IsTcp = false, TopicPrefix = topic
    };

    [Fact]
    public async Task ShippedConfig_Connects_DeliversPublishAsTopicAndBytes_AndStopDisconnects()
    {
        var loaded = LoadFrom(Path.Combine(MosquittoFixture.RepoRoot(), "Comm.Net"));
        string topic = $"{loaded.TopicPrefix}/0/{Guid.NewGuid():N}/call_events";
        var callee = await Start(AppConfig(loaded, topic), topic);
        // The caller subscribes to a topic that doesn't match the callee's, so it never receives
        // its own publish.
        var caller = await Start(AppConfig(loaded, topic + "/other"), topic + "/other");
        try
        {
            const string payload = "{\"room_id\":\"r1\",\"status\":\"Waiting\",\"user_name\":\"Zoë\"}";
            await caller.Handler.PublishMessageAsync(topic, payload);

            var message = await callee.NextMessage();
            Assert.Equal(topic, message.Topic);
            // The payload is compared as UTF-8 bytes, which includes the non-ASCII "Zoë".
            Assert.Equal(Encoding.UTF8.GetBytes(payload), message.Messages);

            await callee.Handler.Stop();
            Assert.True(await callee.Disconnected.WaitAsync(Wait), "MQTT_DISCONNECTED not raised on Stop");
            // After Stop, a publish to the callee's topic must not arrive. 500 ms is the grace
            // period before the queue is checked as empty.
            await caller.Handler.PublishMessageAsync(topic, "after stop");
            await Task.Delay(500);
            Assert.False(callee.Received.Reader.TryRead(out _));
        }
        finally
        {
            await caller.Handler.Stop();
        }
    }

    /// <summary>
    /// A private broker on 9011 is killed and restarted. The client must report the disconnect,
    /// reconnect, keep its subscription and send what was published while offline.
    /// </summary>
    [Fact]
    public async Task BrokerGoingAway_RaisesDisconnected_ThenReconnectsKeepingSubscriptionAndQueuedPublish()
    {
        // A private broker on 9011 that this test may kill; the shared one on 9001 is never touched.
        const int port = 9011;
        string folder = Directory.CreateTempSubdirectory("commnet-mqtt-").FullName;
        File.SetUnixFileMode(folder, (UnixFileMode)0x1FF); // mosquitto drops root for its own user
        string config = Path.Combine(folder, "mosquitto.conf");
        // mosquitto 2.0.11 refuses to run with websockets listeners only, hence the unix socket listener
        File.WriteAllText(config, $"allow_anonymous true\npersistence false\nlog_dest none\n" +
            $"listener {port} lo\nprotocol websockets\nlistener 0 {folder}/mqtt.sock\n");
        // Start waits until 9011 listens, or fails the test.
        Process broker = MosquittoFixture.Start(config, port);
        Client client = null;
        try
        {
            string topic = $"commnet/0/{Guid.NewGuid():N}/call_events";
            // Url without scheme: ws:// is added, as MQTTnet 3 did
            client = await Start(new MqttConfiguration
            {
                Url = "127.0.0.1", Port = port, ServerPath = "/mqtt", BrokerKeepAlivePeriod = 1, TopicPrefix = topic
            }, topic);

            broker.Kill();
            broker.WaitForExit();
            Assert.True(await client.Disconnected.WaitAsync(Wait), "MQTT_DISCONNECTED not raised");
            // Published while no broker exists; the handler must hold it until the reconnect.
            await client.Handler.PublishMessageAsync(topic, "queued while offline");

            // Removes the socket file the killed broker left, so the restarted one can listen on
            // the same path.
            File.Delete(Path.Combine(folder, "mqtt.sock"));
            broker = MosquittoFixture.Start(config, port);
            Assert.True(await client.Connected.WaitAsync(Wait), "no reconnect");
            // The client is subscribed to the topic it published to, so receiving the queued
            // message shows both the resubscription and the delivery.
            var message = await client.NextMessage();
            Assert.Equal(topic, message.Topic);
            Assert.Equal("queued while offline", Encoding.UTF8.GetString(message.Messages));
        }
        finally
        {
            if (client != null)
                await client.Handler.Stop();
            // The broker may already be dead if the test failed between the kill and the restart.
            if (!broker.HasExited)
                broker.Kill();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// A fixed client id with QoS AtLeastOnce and persistence lets the broker keep a message for
    /// the callee while it is offline. The test delivers that message when the callee reconnects
    /// with the same config.
    /// </summary>
    [Fact]
    public async Task TcpConfig_Connects_AndPersistentSessionKeepsWhatCameWhileOffline()
    {
        string topic = $"commnet/0/{Guid.NewGuid():N}/call_events";
        var config = new MqttConfiguration
        {
            Url = "ws://127.0.0.1", Port = MosquittoFixture.Port, ServerPath = "/mqtt", MqttClient = $"commnet-test-{Guid.NewGuid():N}",
            QosLevel = MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce, BrokerKeepAlivePeriod = 10, TopicPrefix = topic
        };
        var callee = await Start(config, topic);
        // The callee leaves, but the broker keeps its persistent session for that client id.
        await callee.Handler.Stop();
        // The caller over plain MQTT (127.0.0.1:1883) of the same broker.
        var caller = await Start(new MqttConfiguration { Url = "127.0.0.1", Port = 1883, IsTcp = true, BrokerKeepAlivePeriod = 10 }, topic + "/other");
        await caller.Handler.PublishMessageAsync(topic, "sent while offline");
        await caller.Handler.Stop();

        // The same config reconnects with the same client id and resumes the kept session.
        callee = await Start(config, topic);
        try
        {
            Assert.Equal("sent while offline", Encoding.UTF8.GetString((await callee.NextMessage()).Messages));
        }
        finally
        {
            await callee.Handler.Stop();
            var clean = new Client(config); // ends the session kept on the shared broker
            // Connects with persistence false under the same client id.
            await clean.Handler.InitializeMqttConnection(false);
            await clean.Connected.WaitAsync(Wait);
            await clean.Handler.Stop();
        }
    }

    /// <summary>
    /// With no config.yaml the loader yields defaults, such as a null Url and port 0, and
    /// ConnectToMqtt must throw.
    /// </summary>
    [Fact]
    public async Task MqttService_WithoutConfigYaml_FailsToConnect()
    {
        string folder = Directory.CreateTempSubdirectory("commnet-mqtt-").FullName;
        await Assert.ThrowsAnyAsync<Exception>(() => new Comm.Net.Services.MqttService()
            .ConnectToMqtt(AppConfig(LoadFrom(folder), "t"), "t", Comm.Net.Services.MqttService.ServiceType.Default, true));
        Directory.Delete(folder);
    }

    [Fact]
    public async Task MqttService_RaisesTheGroupShareOfARoomStatusWithoutParticipants()
    {
        var loaded = LoadFrom(Path.Combine(MosquittoFixture.RepoRoot(), "Comm.Net"));
        string topic = $"{loaded.TopicPrefix}/0/{Guid.NewGuid():N}/call_events";
        // RoomId "r1" matches the room_id in the statuses published below.
        var service = new Comm.Net.Services.MqttService { RoomId = "r1" };
        var groups = Channel.CreateUnbounded<string>();
        service.GroupAvailable += (_, url) => groups.Writer.TryWrite(url);
        await service.ConnectToMqtt(AppConfig(loaded, topic), "t", Comm.Net.Services.MqttService.ServiceType.Default, true);
        var web = await Start(AppConfig(loaded, topic + "/web"), topic + "/web");
        try
        {
            using var cts = new CancellationTokenSource(Wait);
            // ConnectToMqtt returning doesn't show the subscription is active, so g0 is published
            // every 200 ms until the service raises it. The for-increment reads the next raised
            // value into got, and cts cancels the delay after Wait.
            for (string got = null; got != "g0"; groups.Reader.TryRead(out got))   // until the service is subscribed
            {
                // A status whose participants array is empty.
                await web.Handler.PublishMessageAsync(topic, "{\"room_id\":\"r1\",\"participants\":[],\"group_share_url\":\"g0\"}");
                await Task.Delay(200, cts.Token);
            }
            // A status with no participants key at all, which must still raise its share id.
            await web.Handler.PublishMessageAsync(topic, "{\"room_id\":\"r1\",\"group_share_url\":\"g1\"}");
            // Repeated g0 publishes may raise more g0 values first; they are skipped until g1
            // arrives.
            while (await groups.Reader.ReadAsync(cts.Token) != "g1") { }
        }
        finally
        {
            await web.Handler.Stop();
            await service.Disconnect();
        }
    }

    [Fact]
    public void Loader_WithoutConfigYaml_GivesDefaults()
    {
        string folder = Directory.CreateTempSubdirectory("commnet-mqtt-").FullName;
        try
        {
            // With no config.yaml in the folder, the loader still returns an object, with Url and
            // Port left at their defaults.
            var config = LoadFrom(folder);
            Assert.NotNull(config);
            Assert.Null(config.Url);
            Assert.Equal(0, config.Port);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
