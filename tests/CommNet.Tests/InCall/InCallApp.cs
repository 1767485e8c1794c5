using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Comm.Net;
using Comm.Net.Configuration;
using Comm.Net.Models;
using Comm.Net.ViewModels;
using CommNet.Tests.App;
using CommMessenger = CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger;
using MQTT.Client;
using Newtonsoft.Json;
using Sharp.Janus.Client;
using Sharp.Janus.Client.AbstractClasses;
using Xunit;

namespace CommNet.Tests.InCall;

/// <summary>
/// Carol's app as Program and App join it, called into a room with users of the Lordezo stand-in who
/// answer through its REST API (raw HTTP: the wrapper keeps one token per process, the app's).
/// </summary>
public static class InCallApp
{
    private static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:5080") };

    public static async Task<JsonNode> SignIn(string name)
    {
        string phone = "+1555000000" + (Array.IndexOf(["alice", "bob", "carol", "dave", "erin", "frank", "gina"], name) + 1);
        var verify = await Post(null, "/auth/login-sms", new { phone, user_device_id = "desktop-" + name });
        return await Post((string)verify["verify_token"], "/auth/verify-sms", new { otp = "123456", user_device_id = "desktop-" + name });
    }

    public static async Task<JsonNode> Post(string token, string path, object body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        var response = await Http.SendAsync(request);
        string text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, path + ": " + text);
        return JsonNode.Parse(text);
    }

    /// <summary>Carol's app started as Program.Main and App do, on a free port.</summary>
    public static async Task<(AudioCallViewModel, int)> Start()
    {
        Alpha.Logging.LogHandler.SetupLogging("t", "/tmp/controls/testlog", Alpha.Logging.LogLevel.Information); // EXPLORE
        MarkupTests.UseAppResources();
        ConfigLoader.Init();
        ConfigLoader.LoadConfig("Production");
        Globals.MqttConfiguration = new MqttConfigurationLoader().LoadMqttConfiguration();
        Comm.Net.Utility.ConfigChecker.CheckConfig();
        Comm.Net.Utility.Utility.InitializeDevices();
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Globals.Port = port;

        var carol = await SignIn("carol");
        string file = Path.GetTempFileName();
        File.WriteAllText(file, JsonConvert.SerializeObject(new CallArgument
        {
            pwaUserId = "u-carol", pwaLinkId = "l-carol", pwaName = "Carol", pwaDeviceId = "desktop-carol",
            accessToken = (string)carol["access_token"], refreshToken = (string)carol["refresh_token"],
        }));
        var vm = new AudioCallViewModel(["", "", file]);
        ViewModelBase.ShowAudioCallWindow(null, vm);
        await Task.Delay(1000);                    // the MQTT subscription is made in the background
        return (vm, port);
    }

    public static void Stop(AudioCallViewModel vm)
    {
        vm.Dispose();
        CommMessenger.Default.UnregisterAll(vm);
    }

    public static async Task Send(int port, PwaRequest request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(request)));
    }

    /// <summary>Carol calls the users over TCP; they answer at the stand-in; Janus is joined.</summary>
    public static async Task<string> Call(AudioCallViewModel vm, int port, int callType, params string[] names)
    {
        var callees = names.Select(n => new Callee { id = "u-" + n, linkId = "l-" + n, name = char.ToUpper(n[0]) + n[1..] }).ToArray();
        await Send(port, new PwaRequest { requestType = PwaMessageCode.OutgoingCall, payload = new CallArgument { callType = callType, participantList = callees } });
        await Until(() => vm.IsInAudioRoom && (vm.IsInVideoRoom || callType == 0), 20, "Janus rooms not joined");
        string room = vm.RoomResponse.RoomId;
        foreach (var name in names)
            await Post((string)(await SignIn(name))["access_token"], "/janus-voip/update-status", new { room_id = room, status = "CONNECTED" });
        return room;
    }

    /// <summary>What Janus sends once media flows (the stand-in peer connection has no transport).</summary>
    public static void MediaUp(AudioCallViewModel vm)
    {
        var session = (JanusSession)Field(vm, "_janusSession");
        var fire = typeof(JanusTransport).GetMethod("FireMessageReceivedEvent", BindingFlags.NonPublic | BindingFlags.Instance)!;
        foreach (long handle in session.Plugins.Keys.ToList())
            fire.Invoke(Field(vm, "_webSocketTransport"), [$"{{\"janus\":\"webrtcup\",\"session_id\":{session.SessionId},\"sender\":{handle}}}"]);
    }

    /// <summary>Carol's entry in the room status the stand-in last published to Dave.</summary>
    public static MqttStatus LastStatus;

    public static async Task<Func<Participant>> WatchCarolFromDave()
    {
        MqttStatus last = null;
        var c = Globals.MqttConfiguration;
        var handler = new MqttConnectionHandler(new MqttConfiguration { Url = c.Url, Port = c.Port, ServerPath = c.ServerPath, Ssl = c.Ssl, IsTcp = false, BrokerKeepAlivePeriod = 10, TopicPrefix = "" });
        handler.MQTT_MESSAGE_RECEIVED += (_, e) => LastStatus = last = JsonConvert.DeserializeObject<MqttStatus>(Encoding.UTF8.GetString(e.Messages));
        await Task.WhenAll(handler.InitializeMqttConnection(true), handler.SubscribeAsync(c.TopicPrefix + "/0/u-dave/call_events"));
        return () => last?.participants.FirstOrDefault(p => p.user_id == "u-carol");
    }

    /// <summary>The participants Janus's AudioBridge holds in the room (HTTP API).</summary>
    public static async Task<JsonArray> AudioBridgeParticipants(long room)
    {
        var janus = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8088/janus/") };
        async Task<JsonNode> Janus(string path, object body) =>
            JsonNode.Parse(await (await janus.PostAsync(path, JsonContent.Create(body))).Content.ReadAsStringAsync());
        long session = (long)(await Janus("", new { janus = "create", transaction = "s" }))["data"]["id"];
        long handle = (long)(await Janus($"{session}", new { janus = "attach", plugin = "janus.plugin.audiobridge", transaction = "a" }))["data"]["id"];
        var list = await Janus($"{session}/{handle}", new { janus = "message", transaction = "l", body = new { request = "listparticipants", room } });
        await Janus($"{session}", new { janus = "destroy", transaction = "d" });
        return (JsonArray)list["plugindata"]["data"]["participants"];
    }

    public static object Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);

    public static async Task Until(Func<bool> done, int seconds, string what)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, what);
    }
}
