using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using Comm.Net.Models;
using CommNet.Tests.Calls;
using CommNet.Tests.Lordezo;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json.Linq;
using Sharp.Janus.Client.Plugins;

namespace CommNet.Tests.InCall;

/// <summary>Carol's app (<see cref="CallHarness"/>) in a call with users of the stand-in who answer by REST.</summary>
public static class InCallApp
{
    public static readonly (string Phone, string UserId, string LinkId, string Name) Carol = User("carol");

    /// <summary>Carol, Dave, Erin, Frank or Gina of stubs/LordezoServer/appsettings.json.</summary>
    public static (string Phone, string UserId, string LinkId, string Name) User(string name) =>
        ("+1555000000" + (Array.IndexOf(["carol", "dave", "erin", "frank", "gina"], name) + 3), "u-" + name, "l-" + name, char.ToUpper(name[0]) + name[1..]);

    /// <summary>Carol calls the users over TCP; each answers once her app joined the Janus rooms.</summary>
    public static async Task<string> CallAnswered(this CallHarness app, int callType, params string[] names)
    {
        await app.Call(callType, names.Select(n => CallHarness.CalleeOf(User(n))).ToArray());
        await CallHarness.Until(() => app.Vm.IsInAudioRoom && app.Vm.IsInVideoRoom, "the Janus rooms");
        foreach (var name in names)
            await (await Peer.SignIn(User(name))).Status(app.Vm.RoomResponse.RoomId, "CONNECTED");
        return app.Vm.RoomResponse.RoomId;
    }

    /// <summary>What Janus sends once media flows, which it never does here (the peer connection has no transport).</summary>
    public static void MediaUp(this CallHarness app)
    {
        app.JanusNotice<JanusAudioBridgePlugin>("webrtcup");
        app.JanusNotice<JanusVideoRoomPlugin>("webrtcup");
    }

    public static async Task Stop(this CallHarness app)
    {
        await app.DisposeAsync();
        WeakReferenceMessenger.Default.UnregisterAll(app.Vm);
    }

    /// <summary>Dave's call_events, where the stand-in publishes Carol's participant data.</summary>
    public static async Task<CallEvents> DavesEvents() => await (await Peer.SignIn(User("dave"))).Events();

    public static Func<JObject, bool> Carols(string flag, bool value) =>
        s => s["participants"]?.Any(p => (string)p["user_id"] == Carol.UserId && (bool)p[flag] == value) == true;

    /// <summary>Whether Janus's AudioBridge holds the publisher muted (listparticipants).</summary>
    public static async Task<bool> MutedInJanus(long room, long publisher)
    {
        var janus = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8088/janus/") };
        async Task<JsonNode> Send(string path, object body) =>
            JsonNode.Parse(await (await janus.PostAsync(path, JsonContent.Create(body))).Content.ReadAsStringAsync());
        long session = (long)(await Send("", new { janus = "create", transaction = "s" }))["data"]["id"];
        long handle = (long)(await Send($"{session}", new { janus = "attach", plugin = "janus.plugin.audiobridge", transaction = "a" }))["data"]["id"];
        var list = await Send($"{session}/{handle}", new { janus = "message", transaction = "l", body = new { request = "listparticipants", room } });
        await Send($"{session}", new { janus = "destroy", transaction = "d" });
        return (bool)list["plugindata"]["data"]["participants"].AsArray().Single(p => (long)p["id"] == publisher)["muted"];
    }

    /// <summary>~/CommNet/config.yaml as it was, put back when disposed.</summary>
    public static IDisposable KeepConfig()
    {
        string path = Comm.Net.Configuration.ConfigLoader.ConfigPath, saved = File.Exists(path) ? File.ReadAllText(path) : null;
        return System.Reactive.Disposables.Disposable.Create(() => { if (saved == null) File.Delete(path); else File.WriteAllText(path, saved); });
    }

    public static object Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o);

    /// <summary>A PulseAudio null source (microphone) or sink (speaker) plugged in until disposed.</summary>
    public static IDisposable Plug(string name, bool sink = false)
    {
        foreach (var left in Pactl("list short modules").Split('\n').Where(m => m.Contains($"_name=incall_{name} ")))
            Pactl("unload-module " + left.Split('\t')[0]);        // left by a run that was stopped
        string module = Pactl(sink ? $"load-module module-null-sink sink_name=incall_{name} sink_properties=device.description={name}"
            : $"load-module module-null-source source_name=incall_{name} description={name}");
        return System.Reactive.Disposables.Disposable.Create(() => Pactl("unload-module " + module));
    }

    private static string Pactl(string args)
    {
        var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pactl", args) { RedirectStandardOutput = true })!;
        string output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }
}
