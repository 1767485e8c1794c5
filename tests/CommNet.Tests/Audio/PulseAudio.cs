using System.Diagnostics;
using System.Runtime.CompilerServices;
using SIPSorceryMedia.SDL2;
using Xunit;

namespace CommNet.Tests.Audio;

/// <summary>
/// The machine's stand-in sound card: PulseAudio with the null sink "Speaker" and source "Microphone".
/// Used as it is when it runs (.ci/run starts it); otherwise started once by start_pulseaudio of
/// stubs/services.sh and killed when the test run ends. SDL's audio is started after it.
/// </summary>
public static class PulseAudio
{
    private static readonly Lazy<bool> Started = new(Start);

    public static void EnsureRunning() => Assert.True(Started.Value);

    private static bool Start()
    {
        if (Run("pulseaudio", "--check").Code != 0)
        {
            var services = Path.Combine(RepoRoot(), "stubs", "services.sh");
            var script = $"run=$(mktemp -d); eval \"$(sed -n '/^start_pulseaudio() {{/,/^}}/p' '{services}')\"; start_pulseaudio >/dev/null 2>&1";
            Assert.True(Run("bash", "-c", script).Code == 0, "start_pulseaudio failed");
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Run("pulseaudio", "--kill");
        }
        SDL2Helper.InitSDL();
        return true;
    }

    public static string Pactl(params string[] args)
    {
        var (code, output) = Run("pactl", args);
        Assert.True(code == 0, "pactl " + string.Join(' ', args) + ": " + output);
        return output.Trim();
    }

    /// <summary>The index pactl gives the sink or source of that name ("speaker", "mic").</summary>
    public static string IndexOf(string kind, string name) =>
        Pactl("list", "short", kind).Split('\n').Select(l => l.Split('\t')).First(c => c[1] == name)[0];

    /// <summary>Whether a stream plays into (sink-inputs) or records from (source-outputs) that index.</summary>
    public static bool HasStreamOn(string kind, string index) =>
        Pactl("list", "short", kind).Split('\n').Any(l => l.Split('\t') is var c && c.Length > 1 && c[1] == index);

    private static (int Code, string Output) Run(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        args.ToList().ForEach(info.ArgumentList.Add);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static string RepoRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", ".."));
}
