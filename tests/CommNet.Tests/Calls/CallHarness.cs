using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Comm.Net;
using Comm.Net.Configuration;
using Comm.Net.Models;
using Comm.Net.ViewModels;
using CommNet.Tests.App;
using CommNet.Tests.Lordezo;
using MQTT.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sharp.Janus.Client;
using Sharp.Janus.Client.Plugins;
using Xunit;

namespace CommNet.Tests.Calls;

/// <summary>
/// One user's CommNet as Program.Main and App start it (Globals from appsettings.json and config.yaml, a
/// call-argument file from the stand-in's sign-in, the call window), on a free TCP port, commanded as the
/// web app does. The other user acts as a <see cref="Peer"/> through the stand-in's REST API and MQTT.
/// </summary>
public sealed class CallHarness : IAsyncDisposable
{
    public static readonly (string Phone, string UserId, string LinkId, string Name) Alice = ("+15550000001", "u-alice", "l-alice", "Alice");
    public static readonly (string Phone, string UserId, string LinkId, string Name) Bob = ("+15550000002", "u-bob", "l-bob", "Bob");

    public AudioCallViewModel Vm { get; private set; }
    public int Port { get; private set; }

    /// <summary>Call in an [AvaloniaFact]: the headless UI thread is the app's UI thread.</summary>
    public static async Task<CallHarness> Start((string Phone, string UserId, string LinkId, string Name) user)
    {
        MarkupTests.UseAppResources();
        ConfigLoader.Init();
        ConfigLoader.LoadConfig("Production");
        Globals.MqttConfiguration = new MqttConfigurationLoader().LoadMqttConfiguration();
        Comm.Net.Utility.ConfigChecker.CheckConfig();
        Comm.Net.Utility.Utility.InitializeDevices();
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var app = new CallHarness { Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port };
        listener.Stop();
        Globals.Port = app.Port;

        // Signed in by plain HTTP: the wrapper keeps one token for the whole process, which is the app's.
        var me = await Peer.SignIn(user);
        string file = Path.GetTempFileName();
        File.WriteAllText(file, JsonConvert.SerializeObject(new CallArgument
        {
            pwaUserId = me.UserId, pwaLinkId = user.LinkId, pwaName = user.Name, pwaDeviceId = "desktop-test",
            accessToken = me.Token, refreshToken = me.RefreshToken,
        }));
        app.Vm = new AudioCallViewModel(["", "", file]);
        ViewModelBase.ShowAudioCallWindow(null, app.Vm);
        await Task.Delay(1000);                    // the MQTT subscription is made in the background
        return app;
    }

    /// <summary>A request of the web app on the TCP port.</summary>
    public async Task Send(PwaMessageCode type, CallArgument payload)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", Port);
        await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new PwaRequest { requestType = type, payload = payload })));
    }

    public Task Call(int callType, params Callee[] callees) =>
        Send(PwaMessageCode.OutgoingCall, new CallArgument { callType = callType, participantList = callees });

    public static Callee CalleeOf((string Phone, string UserId, string LinkId, string Name) user) => new() { id = user.UserId, linkId = user.LinkId, name = user.Name };

    /// <summary>A private field of the view model (its incoming window, timers, Janus session).</summary>
    public T Field<T>(string name) =>
        (T)typeof(AudioCallViewModel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Vm);

    public void SetField(string name, object value) =>
        typeof(AudioCallViewModel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Vm, value);

    /// <summary>
    /// A Janus notice (webrtcup, media) for the app's AudioBridge handle, or its VideoRoom publisher handle,
    /// as Janus sends it once media flows: the stand-in peer connection carries no media, so Janus never does here.
    /// </summary>
    public void JanusNotice<TPlugin>(string janus, object extra = null) where TPlugin : JanusPlugin
    {
        var session = Field<JanusSession>("_janusSession");
        var plugin = session.Plugins.Values.OfType<TPlugin>().First();
        var notice = extra == null ? new JObject() : JObject.FromObject(extra);
        notice["janus"] = janus;
        notice["session_id"] = session.SessionId;
        notice["sender"] = plugin.HandleId;
        plugin.OnEventMessageHandle(notice.ToString());
    }

    /// <summary>A ringtone, busy or call tone is playing (each tick plays a short file, so this polls).</summary>
    public static async Task<bool> TonePlaying()
    {
        var player = typeof(AudioCallViewModel).Assembly.GetType("Comm.Net.Helpers.RingtonePlayer")!;
        var instance = player.GetProperty("Instance")!.GetValue(null);
        for (var end = DateTime.UtcNow.AddSeconds(2.5); DateTime.UtcNow < end; await Task.Delay(10))
            if ((bool)player.GetProperty("IsPlaying")!.GetValue(instance)!) return true;
        return false;
    }

    public static async Task Until(Func<bool> done, string what, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
    }

    /// <summary>The call's teardown reached the reset of its state.</summary>
    public Task Ended() => Until(() => Vm.RoomResponse == null && Vm.IsCallEnded, "the end of the call");

    public async ValueTask DisposeAsync()
    {
        await Vm.EndCall();
        Vm.Window.Hide();                          // no window is left for the next test's headless session
        Vm.Dispose();                              // stops the TCP server and MQTT in the background
        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.UnregisterAll(Vm);
        await Task.Delay(500);
    }
}

/// <summary>The other user, through the stand-in's REST API (plain HTTP, its own bearer token).</summary>
public sealed class Peer
{
    private static readonly HttpClient Http = new() { BaseAddress = new Uri(LordezoFixture.BaseUrl + "/") };
    public string UserId { get; private init; }
    public string Token { get; private init; }
    public string RefreshToken { get; private init; }

    public static async Task<Peer> SignIn((string Phone, string UserId, string LinkId, string Name) user)
    {
        string device = "web-" + Guid.NewGuid().ToString("N");
        var verify = await Post("auth/login-sms", null, new { phone = user.Phone, user_device_id = device });
        var token = await Post("auth/verify-sms", (string)verify["verify_token"], new { otp = "123456", user_device_id = device });
        return new Peer { UserId = (string)token["user_id"], Token = (string)token["access_token"], RefreshToken = (string)token["refresh_token"] };
    }

    private static async Task<JObject> Post(string path, string token, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        var response = await Http.SendAsync(request);
        string text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, path + ": " + text);
        return JObject.Parse(text);
    }

    public Task<JObject> Post(string path, object body) => Post(path, Token, body);

    /// <summary>A room as the web app creates it; the stand-in rings the callees (link ids) at once.</summary>
    public Task<JObject> CreateRoom(string callType, params string[] callees) =>
        Post("janus-voip/create-room", new { call_type = callType, participants = callees });

    /// <summary>update-status, decline-call, busy-decline: the user's own status in the room.</summary>
    public Task Status(string roomId, string status) => status == null
        ? Post("janus-voip/decline-call", new { room_id = roomId })
        : Post("janus-voip/update-status", new { room_id = roomId, status });

    public Task<CallEvents> Events() => CallEvents.Subscribe(new MqttConfigurationLoader().LoadMqttConfiguration().TopicPrefix, UserId);
}
