using System.Diagnostics;
using CommNet.Tests.Janus;
using SIPSorceryMedia.SDL2;
using Xunit;

namespace CommNet.Tests.Audio;

public partial class AudioDeviceTests
{
    /// <summary>
    /// Comm.Net's AudioPlayer (over ManagedBass), called as Helpers/RingtonePlayer calls it: the output is
    /// found by its name, the WAV plays on it, not on the default one, and PlaybackCompleted reports
    /// the end once the sound has been played out.
    /// </summary>
    [Fact]
    public void Ringtone_plays_a_wav_on_the_named_output_and_reports_its_end()
    {
        var tone = Path.Combine(Path.GetTempPath(), $"commnet-tone-{Guid.NewGuid()}.wav");
        WriteTone(tone, seconds: 1);
        var module = PulseAudio.Pactl("load-module", "module-null-sink", "sink_name=commnet_ring", "sink_properties='device.description=\"CommNet Ring\"'");
        try
        {
            var ring = PulseAudio.IndexOf("sinks", "commnet_ring");
            Wait.Until(() => SDL2Helper.GetAudioPlaybackDevices().Contains("CommNet Ring"), "SDL to list CommNet Ring");
            var player = new AudioPlayer();
            var completed = new ManualResetEventSlim();
            player.PlaybackCompleted += (_, _) => completed.Set();
            var watch = Stopwatch.StartNew();

            player.PlayFileOnDevice(tone, player.GetDeviceIdFromDeviceName("CommNet Ring"));
            Assert.True(player.Playing);
            Wait.Until(() => PulseAudio.HasStreamOn("sink-inputs", ring), "a stream on the CommNet Ring sink");
            Assert.False(PulseAudio.HasStreamOn("sink-inputs", PulseAudio.IndexOf("sinks", "speaker")));
            Assert.True(completed.Wait(Wait.Timeout), "PlaybackCompleted");
            Assert.True(watch.Elapsed.TotalSeconds >= 0.9, "ended before the tone was played out");
            Assert.False(player.Playing);
            Wait.Until(() => !PulseAudio.HasStreamOn("sink-inputs", ring), "the stream closed");
        }
        finally
        {
            PulseAudio.Pactl("unload-module", module);
            File.Delete(tone);
        }
    }

    /// <summary>A 16-bit mono 22.05 kHz sine tone, so the player has to convert it for the device.</summary>
    private static void WriteTone(string path, int seconds)
    {
        const int rate = 22050;
        using var w = new BinaryWriter(File.Create(path));
        int bytes = rate * seconds * 2;
        w.Write("RIFF"u8); w.Write(36 + bytes); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(bytes);
        for (int i = 0; i < rate * seconds; i++)
            w.Write((short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / rate)));
    }
}
