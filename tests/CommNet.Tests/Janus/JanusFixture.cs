/*
 * Provides the shared setup for the Janus integration tests: a fixture that reuses a Janus server
 * already listening on port 8188, or else starts one through a shell function and kills it
 * afterwards, plus helpers the tests build on. JanusConnection creates transport, client and
 * session in that order and waits for the server to assign a session id before Attach can add
 * plugins. Wait.Until polls a condition and Inbox<T> queues event arguments; both fail the test
 * after the same 15-second timeout. Sdp builds a single-stream offer that tests hand to plugins or
 * return from fake peers.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using CSharp.WebRTC.Interfaces;
using Sharp.Janus.Client;
using Sharp.Janus.Client.Plugins;
using Sharp.Janus.Client.Transports;
using Xunit;

namespace CommNet.Tests.Janus;

/// <summary>
/// The local Janus (stubs/janus, ws://127.0.0.1:8188). Used as it is when something listens there (.ci/run
/// starts it); otherwise started by start_janus of stubs/services.sh in a run folder of its own, and then
/// stopped at the end.
/// </summary>
public sealed class JanusFixture : IDisposable
{
    public const string Url = "ws://127.0.0.1:8188";
    /// <summary>
    /// Set only when this fixture started Janus itself; it stays null when a server was already
    /// listening, so Dispose leaves that server running.
    /// </summary>
    private readonly string _run;

    public JanusFixture()
    {
        if (IsListening(8188)) return;
        _run = Directory.CreateTempSubdirectory("commnet-janus-").FullName;
        var services = Path.Combine(RepoRoot(), "stubs", "services.sh");
        // The sed range prints services.sh from the line starting with start_janus() { to the
        // first line that is just }. The eval defines that function in the shell, and the call
        // runs it with here and run set beforehand. The braces are doubled because this is an
        // interpolated C# string.
        var script = $"here='{Path.GetDirectoryName(services)}'; run='{_run}'; eval \"$(sed -n '/^start_janus() {{/,/^}}/p' '{services}')\"; start_janus";
        var bash = Process.Start(new ProcessStartInfo("bash") { ArgumentList = { "-c", script }, RedirectStandardError = true })!;
        // Standard error is read to the end before waiting, so the child never blocks on a full
        // pipe; its text becomes the assertion message.
        var error = bash.StandardError.ReadToEnd();
        bash.WaitForExit();
        // A failed assertion here fails the fixture's construction, and with it every test of the
        // Janus collection.
        Assert.True(bash.ExitCode == 0, "start_janus failed: " + error);
    }

    public void Dispose()
    {
        var pid = _run == null ? null : Path.Combine(_run, "janus.pid");
        // The pid file is written by start_janus in the run folder. An ArgumentException from
        // GetProcessById means that process has already exited, and it is ignored.
        if (pid != null && File.Exists(pid))
            try { Process.GetProcessById(int.Parse(File.ReadAllText(pid).Trim())).Kill(); } catch (ArgumentException) { }
    }

    private static bool IsListening(int port)
    {
        // A single connection attempt: success means something accepts on the port, and a refused
        // connection surfaces as SocketException.
        try { using var client = new TcpClient(); client.Connect("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time; three levels up from
    /// tests/CommNet.Tests/Janus is the repository root.
    /// </summary>
    private static string RepoRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", ".."));
}

/// <summary>One at a time: WebSocketJanusTransport keeps its socket in a static field.</summary>
[CollectionDefinition("Janus")]
public class JanusCollection : ICollectionFixture<JanusFixture>
{
}

/// <summary>Transport, client and session on the local Janus, the way Comm.Net builds them.</summary>
public sealed class JanusConnection : IDisposable
{
    public readonly WebSocketJanusTransport Transport;
    public readonly JanusClient Client;
    public readonly JanusSession Session;

    public JanusConnection(double keepAliveSeconds = 7)
    {
        Transport = new WebSocketJanusTransport(JanusFixture.Url);
        Client = new JanusClient(Transport, new List<RTCIceServer>(), null, null, refreshIntervalInSeconds: keepAliveSeconds);
        Session = Client.CreateSession();
        // CreateSession returns before Janus replies; SessionId gets its value only when the reply
        // arrives over the socket.
        Wait.Until(() => Session.SessionId.HasValue, "session created");
    }

    public T Attach<T>() where T : JanusPlugin
    {
        // T needs a public constructor taking client, transport and session, or Activator throws.
        // HandleId gets a value once the server answers the attach.
        var plugin = Session.Attach((T)Activator.CreateInstance(typeof(T), Client, Transport, Session));
        Wait.Until(() => plugin.HandleId.HasValue, "attached " + plugin.Plugin);
        return plugin;
    }

    public void Dispose()
    {
        // The session goes first, while the transport it talks through is still open.
        Session.Dispose();
        Transport.Dispose();
    }
}

public static class Wait
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public static void Until(Func<bool> done, string what)
    {
        var end = DateTime.UtcNow + Timeout;
        // The condition is checked before the deadline, so a condition already true returns at
        // once, and one that turns true on the last poll still passes. At 20 ms per poll, 15
        // seconds allow about 750 polls.
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }
}

/// <summary>Collects the events a handler receives; Next waits for the first one that matches.</summary>
public sealed class Inbox<T>
{
    private readonly BlockingCollection<T> _queue = new();

    /// <summary>
    /// Has the EventHandler&lt;T&gt; shape, so it can be subscribed directly to any event whose
    /// arguments are T.
    /// </summary>
    public void Add(object sender, T e) => _queue.Add(e);

    public T Next(Func<T, bool> match, string what)
    {
        var end = DateTime.UtcNow + Wait.Timeout;
        // Each wait uses only the time left until the shared deadline. Events that don't match are
        // taken and dropped, so a later Next never sees them.
        while (_queue.TryTake(out var e, Max(end - DateTime.UtcNow)))
            if (match(e)) return e;
        // Assert.Fail throws, so the return below is never reached.
        Assert.Fail("timed out waiting for " + what);
        return default;
    }

    /// <summary>
    /// TryTake treats -1 ms as "wait forever" and throws on other negative spans, so an overrun
    /// deadline becomes zero and TryTake returns at once.
    /// </summary>
    private static TimeSpan Max(TimeSpan t) => t < TimeSpan.Zero ? TimeSpan.Zero : t;
}

/// <summary>Minimal valid WebRTC offers (one m-line, BUNDLE, ICE, DTLS, rtcp-mux) that Janus answers.</summary>
public static class Sdp
{
    public static string Offer(bool video)
    {
        var media = video
            ? "m=video 9 UDP/TLS/RTP/SAVPF 96\r\nc=IN IP4 0.0.0.0\r\na=rtpmap:96 VP8/90000\r\n"
            : "m=audio 9 UDP/TLS/RTP/SAVPF 111\r\nc=IN IP4 0.0.0.0\r\na=rtpmap:111 opus/48000/2\r\na=fmtp:111 minptime=10;useinbandfec=1\r\n";
        // SDP lines end in CRLF. The fingerprint is 32 bytes, the length of a SHA-256 digest, made
        // from i * 7 for i from 0 to 31 (00:07:0E:…:D9), so it is well formed without coming from
        // a certificate.
        return "v=0\r\no=- 4611731400430051336 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\na=group:BUNDLE 0\r\n" + media +
               "a=ice-ufrag:Cm7r\r\na=ice-pwd:9jQ2xk1Zp4Lr8sWv0bNy3tHd\r\na=ice-options:trickle\r\n" +
               "a=fingerprint:sha-256 " + string.Join(":", Enumerable.Range(0, 32).Select(i => (i * 7 % 256).ToString("X2"))) + "\r\n" +
               "a=setup:actpass\r\na=mid:0\r\na=sendrecv\r\na=rtcp-mux\r\na=ssrc:1001 cname:commnet\r\n";
    }

    /// <summary>
    /// The same text, wrapped as an offer message for SendMedia and for the fake peers.
    /// </summary>
    public static WebRtcSdp OfferOf(bool video) => new() { Content = Offer(video), MessageType = WebRTCMessageType.Offer };
}
