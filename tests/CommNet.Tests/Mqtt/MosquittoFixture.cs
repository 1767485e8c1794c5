/*
 * Starts one websocket mosquitto for the Mqtt collection when none is running, and offers Start,
 * IsListening and RepoRoot to the tests that run their own broker.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

namespace CommNet.Tests.Mqtt;

/// <summary>
/// The shared local broker (stubs/mosquitto/mosquitto.conf, ws://127.0.0.1:9001): started only if nothing
/// listens on 9001, and then stopped at the end; a broker already running is used and left alone.
/// </summary>
public sealed class MosquittoFixture : IDisposable
{
    public const int Port = 9001;
    /// <summary>
    /// Stays null when a broker was already listening, so Dispose leaves that one alone.
    /// </summary>
    private readonly Process _started;

    public MosquittoFixture()
    {
        if (!IsListening(Port))
            _started = Start(Path.Combine(RepoRoot(), "stubs", "mosquitto", "mosquitto.conf"), Port);
    }

    public void Dispose()
    {
        // The pattern skips both a null field and a broker that has already exited.
        if (_started is { HasExited: false })
            _started.Kill();
    }

    public static Process Start(string config, int port)
    {
        // Uses /usr/sbin/mosquitto when that file exists, else whatever "mosquitto" the PATH
        // finds. The config path is quoted so spaces in it survive.
        var process = Process.Start(new ProcessStartInfo(File.Exists("/usr/sbin/mosquitto") ? "/usr/sbin/mosquitto" : "mosquitto", $"-c \"{config}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Redirected output is read in the background with empty handlers, so the broker never
        // stalls on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Polls up to 100 times, 50 ms apart, so about five seconds, before failing.
        for (int i = 0; i < 100 && !IsListening(port); i++)
            Thread.Sleep(50);
        Assert.True(IsListening(port), $"mosquitto did not listen on {port}");
        return process;
    }

    public static bool IsListening(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// CallerFilePath gives this source file's path; three levels up from tests/CommNet.Tests/Mqtt
    /// is the repository root.
    /// </summary>
    public static string RepoRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", ".."));
}

[CollectionDefinition("Mqtt")]
public class MqttCollection : ICollectionFixture<MosquittoFixture>
{
}
