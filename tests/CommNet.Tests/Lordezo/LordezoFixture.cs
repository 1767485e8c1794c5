using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Lordezo.Wrapper;
using Lordezo.Wrapper.Models;
using MQTT.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CommNet.Tests.Lordezo;

/// <summary>
/// The Lordezo stand-in (127.0.0.1:5080) with Janus and mosquitto. Each is used as it is when something
/// listens on its port (.ci/run starts them); otherwise its start_* function of stubs/services.sh starts it
/// in a run folder of its own, and it is stopped at the end.
/// </summary>
public sealed class LordezoFixture : IDisposable
{
    public const string BaseUrl = "http://127.0.0.1:5080";
    private readonly string _run;

    /// <summary>The prefix the app subscribes with: Comm.Net/config.yaml.</summary>
    public readonly string TopicPrefix;

    public LordezoFixture()
    {
        TopicPrefix = Regex.Match(File.ReadAllText(Path.Combine(RepoRoot(), "Comm.Net", "config.yaml")),
            @"(?m)^topicPrefix:\s*(\S+)").Groups[1].Value;
        var needed = new[] { ("start_janus", 8188), ("start_mosquitto", 9001), ("start_lordezo", 5080) }
            .Where(s => !IsListening(s.Item2)).Select(s => s.Item1).ToList();
        if (needed.Count == 0) return;
        _run = Directory.CreateTempSubdirectory("commnet-lordezo-").FullName;
        var services = Path.Combine(RepoRoot(), "stubs", "services.sh");
        var script = $"set -e; here='{Path.GetDirectoryName(services)}'; run='{_run}'; " + string.Concat(needed.Select(f =>
            $"eval \"$(sed -n '/^{f}() {{/,/^}}/p' '{services}')\"; {f}; "));
        var bash = Process.Start(new ProcessStartInfo("bash") { ArgumentList = { "-c", script }, RedirectStandardError = true })!;
        var error = bash.StandardError.ReadToEnd();
        bash.WaitForExit();
        Assert.True(bash.ExitCode == 0, "services.sh failed: " + error);
    }

    public void Dispose()
    {
        if (_run == null) return;
        foreach (var pid in Directory.GetFiles(_run, "*.pid"))
            try { Process.GetProcessById(int.Parse(File.ReadAllText(pid).Trim())).Kill(); } catch (ArgumentException) { }
        Directory.Delete(_run, true);
    }

    /// <summary>A ServiceManager set up as AudioCallViewModel.CreateGlobalLordezoService does.</summary>
    public static ServiceManager Manager(TokenInfo token)
    {
        var manager = new ServiceManager { Timeout = TimeSpan.FromSeconds(30) };
        manager.Init(BaseUrl);
        manager.SetTokenInfo(token);
        return manager;
    }

    /// <summary>Tokens of a user of the stand-in's settings, by SMS login and OTP, as the web app gets them.</summary>
    public static async Task<TokenInfo> SignIn(string phone, string deviceId = "desktop-1")
    {
        var manager = Manager(null);
        var verify = await manager.LoginSmsAsync(phone, deviceId, "CommNet test", "desktop");
        return await manager.VerifySmsAsync("123456", deviceId, verify.VerifyToken);
    }

    private static bool IsListening(int port)
    {
        try { using var client = new TcpClient(); client.Connect("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    public static string RepoRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", ".."));
}

/// <summary>One at a time: the wrapper keeps its token and base address in static state.</summary>
[CollectionDefinition("Lordezo")]
public class LordezoCollection : ICollectionFixture<LordezoFixture>
{
}

/// <summary>
/// A user's call_events topic, subscribed through MQTT.Client over websockets as MqttService does; Next waits for a
/// room status that matches.
/// </summary>
public sealed class CallEvents : IAsyncDisposable
{
    private readonly MqttConnectionHandler _handler;
    private readonly Channel<JObject> _received = Channel.CreateUnbounded<JObject>();

    private CallEvents(MqttConnectionHandler handler) => _handler = handler;

    public static async Task<CallEvents> Subscribe(string prefix, string userId)
    {
        string topic = $"{prefix}/0/{userId}/call_events";
        var events = new CallEvents(new MqttConnectionHandler(new MqttConfiguration
        {
            Url = "ws://127.0.0.1", Port = 9001, ServerPath = "/mqtt", BrokerKeepAlivePeriod = 10, TopicPrefix = topic
        }));
        events._handler.MQTT_MESSAGE_RECEIVED += (_, e) => events._received.Writer.TryWrite(JObject.Parse(Encoding.UTF8.GetString(e.Messages)));
        await Task.WhenAll(events._handler.InitializeMqttConnection(true), events._handler.SubscribeAsync(topic));
        // The subscription is in place once a probe on the topic comes back.
        await events._handler.PublishMessageAsync(topic, "{\"probe\":true}");
        await events.Next(s => s["probe"] != null, "the probe");
        return events;
    }

    public async Task<JObject> Next(Func<JObject, bool> match, string what)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            while (true)
            {
                var status = await _received.Reader.ReadAsync(cts.Token);
                if (match(status)) return status;
            }
        }
        catch (OperationCanceledException)
        {
            Assert.Fail("timed out waiting for " + what);
            return null;
        }
    }

    /// <summary>The next status of the room in which the user has the given status.</summary>
    public Task<JObject> Next(string roomId, string userId, string status) => Next(s => (string)s["room_id"] == roomId &&
        s["participants"]!.Any(p => (string)p["user_id"] == userId && (string)p["status"] == status), $"{userId} {status} in {roomId}");

    public async ValueTask DisposeAsync() => await _handler.Stop();
}

/// <summary>Janus's own HTTP API (http://127.0.0.1:8088/janus), to see the rooms the stand-in made.</summary>
public static class JanusHttp
{
    private static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:8088/") };

    private static async Task<JsonNode> Send(string path, JsonObject message)
    {
        message["transaction"] = Guid.NewGuid().ToString("N");
        var response = await Http.PostAsJsonAsync(path, message);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>Joins the room in a session of its own and answers the plugin's event data.</summary>
    public static async Task<JsonNode> Join(string plugin, JsonObject join)
    {
        long session = (long)(await Send("janus", new JsonObject { ["janus"] = "create" }))["data"]["id"];
        long handle = (long)(await Send($"janus/{session}", new JsonObject { ["janus"] = "attach", ["plugin"] = plugin }))["data"]["id"];
        var ack = await Send($"janus/{session}/{handle}", new JsonObject { ["janus"] = "message", ["body"] = join });
        Assert.Equal("ack", (string)ack["janus"]);
        try
        {
            for (int i = 0; i < 5; i++)
            {
                var events = JsonNode.Parse(await Http.GetStringAsync($"janus/{session}?maxev=5"))!;
                var data = (events as JsonArray ?? [events]).FirstOrDefault(e => e?["plugindata"] != null)?["plugindata"]["data"];
                if (data != null) return data;
            }
            return null;
        }
        finally
        {
            await Send($"janus/{session}", new JsonObject { ["janus"] = "destroy" });
        }
    }
}
