/*
 * Checks AudioManager and the SoundIO bindings against PulseAudio's null sink "Speaker" and null
 * source "Microphone". The tests cover device listing and defaults, DeviceChanged events when a
 * null-sink module is loaded and unloaded, and the aim of SoundIO's first input and output device.
 * The constructor ensures PulseAudio is running before each test. The plug test filters events by
 * device name and cleans up its module and default sink even when an assertion fails.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using AudioDevice;
using CommNet.Tests.Janus;
using Xunit;

namespace CommNet.Tests.Audio;

/// <summary>AudioDevice's AudioManager (the device manager the app picks off Windows) on the PulseAudio null devices.</summary>
public partial class AudioDeviceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, but the Lazy inside EnsureRunning makes the
    /// start-up happen once per process.
    /// </summary>
    public AudioDeviceTests() => PulseAudio.EnsureRunning();

    [Fact]
    public void AudioManager_lists_the_devices_and_names_the_defaults()
    {
        using var manager = new AudioManager();

        // Devices are named by their PulseAudio description, such as Microphone and Speaker.
        Assert.Equal("Microphone", manager.GetDefaultAudioInputDevice());
        Assert.Equal("Speaker", manager.GetDefaultAudioOutputDevice());
        var input = manager.GetAllAudioInputDevices().Single(d => d.DeviceName == "Microphone");
        Assert.True(input.IsDefault);
        Assert.Equal(DeviceType.AudioInput, input.DeviceType);
        // PulseAudio also exposes the Speaker sink's monitor as an input, and it must not be taken
        // for the default.
        Assert.Contains(manager.GetAllAudioInputDevices(), d => d.DeviceName == "Monitor of Speaker" && !d.IsDefault);
        var output = manager.GetAllAudioOutputDevices().Single(d => d.DeviceName == "Speaker");
        Assert.True(output.IsDefault);
        Assert.Equal(DeviceType.AudioOutput, output.DeviceType);
    }

    [Fact]
    public void AudioManager_raises_DeviceChanged_when_an_output_is_plugged_and_unplugged_and_renames_the_default()
    {
        // A BlockingCollection lets the test thread wait for events raised on the manager's
        // notification thread.
        var changes = new BlockingCollection<DeviceInfoArgs>();
        using var manager = new AudioManager();
        // Only the test sink's events are kept, so changes on other devices cannot satisfy the
        // waits.
        manager.DeviceChanged += (_, e) => { if (e.DeviceName == "CommNet Plug") changes.Add(e); };
        // Registration comes before the module is loaded, or the plug event would be missed.
        manager.RegisterNotificationClient();
        // pactl prints the new module's index, which is kept for unload-module.
        var module = PulseAudio.Pactl("load-module", "module-null-sink", "sink_name=commnet_plug", "sink_properties='device.description=\"CommNet Plug\"'");
        try
        {
            var plugged = Next(changes, "plug");
            Assert.Equal((DeviceType.AudioOutput, AudioDeviceState.Active, false), (plugged.DeviceType, plugged.DeviceState, plugged.IsDefault));
            // The default name is polled because AudioManager may see the new default after pactl
            // returns.
            PulseAudio.Pactl("set-default-sink", "commnet_plug");
            Wait.Until(() => manager.GetDefaultAudioOutputDevice() == "CommNet Plug", "CommNet Plug named the default");
        }
        finally
        {
            PulseAudio.Pactl("unload-module", module);
            PulseAudio.Pactl("set-default-sink", "speaker"); // else PulseAudio makes the sink default when it comes back
        }
        // The unplug event is read after the finally block, since it is caused by the unload done
        // there.
        var unplugged = Next(changes, "unplug");
        Assert.Equal((DeviceType.AudioOutput, AudioDeviceState.NotPresent), (unplugged.DeviceType, unplugged.DeviceState));
        // The app moves to the default output when its own is unplugged: that must be the system's new one.
        Assert.Equal("Speaker", manager.GetDefaultAudioOutputDevice());
    }

    [Fact]
    public void SoundIO_devices_read_as_input_and_output()
    {
        // The context handle is released by SoundioDestroy in the finally block.
        var soundio = SoundIOManager.SoundioCreate();
        try
        {
            // A return of 0 from connect means success.
            Assert.Equal(0, SoundIOManager.SoundioConnect(soundio));
            // Flushing events fills in the device lists before devices are read by index.
            SoundIOManager.SoundioFlushEvents(soundio);
            var input = SoundIOManager.SoundioGetInputDevice(soundio, 0);
            var output = SoundIOManager.SoundioGetOutputDevice(soundio, 0);
            Assert.Equal(SoundIOManager.SoundIODeviceAim.SoundIoDeviceAimInput, Marshal.PtrToStructure<SoundIOManager.SoundIODevice>(input).aim);
            Assert.Equal(SoundIOManager.SoundIODeviceAim.SoundIoDeviceAimOutput, Marshal.PtrToStructure<SoundIOManager.SoundIODevice>(output).aim);
            // Each Get..Device call returned a reference that is released here, before the context
            // is destroyed.
            SoundIOManager.SoundioDeviceUnref(input);
            SoundIOManager.SoundioDeviceUnref(output);
        }
        finally
        {
            SoundIOManager.SoundioDestroy(soundio);
        }
    }

    private static DeviceInfoArgs Next(BlockingCollection<DeviceInfoArgs> changes, string what)
    {
        // The wait is at most 10 seconds, and the failure message names the event that never came.
        Assert.True(changes.TryTake(out var e, TimeSpan.FromSeconds(10)), "no DeviceChanged on " + what);
        return e;
    }
}
