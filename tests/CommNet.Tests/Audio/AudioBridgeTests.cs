/*
 * Drives the audio bridge integration against a running Janus server and PulseAudio's null
 * devices. The private Call helper attaches the plugin, creates a randomly numbered room, joins it
 * and sends the offer. The tests then check the answer SDP, the microphone stream PulseAudio sees,
 * and how a microphone that cannot be opened is reported and replaced. Each setup step blocks on
 * the event of the step before it, because the integration reports progress only through events.
 * Disposing a Call destroys the room and then closes the Janus connection.
 */
using CommNet.Tests.Janus;
using CSharp.Janus.Audio.CrossPlatform.Integration;
using CSharp.WebRTC.Interfaces;
using Sharp.Janus.Client.Plugins;
using Xunit;

namespace CommNet.Tests.Audio;

/// <summary>
/// The audio counterpart of CSharp.WebRTC.FFmpeg.CrossPlatform.Integration (AudioBridgeCrossPlatformIntegration) on the real Janus, driven as
/// Comm.Net's AudioBridgeService drives it: attach, create the room, join, send the offer when joined.
/// </summary>
[Collection("Janus")]
public class AudioBridgeTests
{
    [Fact]
    public async Task Joins_sends_its_offer_and_opens_the_named_devices_once_answered()
    {
        using var call = new Call("Microphone");
        // The first JOIN_SUCCESS_EVENT carries in its jsep Janus's answer to the offer sent in the
        // constructor.
        var answer = call.Success.Next(_ => true, "JOIN_SUCCESS_EVENT").jsep;
        Assert.Equal("answer", answer.type);
        // The opus/48000 line shows the answer settled on Opus at 48 kHz.
        Assert.Contains("opus/48000", answer.sdp);
        // Streams in source-outputs name the source by index, not by name, so the Microphone's
        // index is looked up first.
        var mic = PulseAudio.IndexOf("sources", "mic");
        Wait.Until(() => PulseAudio.HasStreamOn("source-outputs", mic), "the Microphone recorded from");
        Assert.Equal("Speaker", call.Audio.AudioOutputName);

        // Awaiting the integration's Dispose before the check gives the recording stream time to
        // close; the using block then destroys the room.
        await call.Audio.Dispose();
        Wait.Until(() => !PulseAudio.HasStreamOn("source-outputs", mic), "the Microphone closed");
    }

    [Fact]
    public async Task A_microphone_that_cannot_be_opened_is_reported_and_replaced_by_the_default()
    {
        // PulseAudio has no source of this name, so opening it is expected to fail after the join.
        using var call = new Call("No Such Microphone");
        call.Success.Next(_ => true, "JOIN_SUCCESS_EVENT");
        var error = call.SourceErrors.Next(_ => true, "ON_AUDIO_SOURCE_ERROR");
        Assert.Equal(("No Such Microphone", "Microphone"), (error.ErrorDeviceName, error.NewDeviceName));
        // This is polled because the switch to the default input can land after the error event.
        Wait.Until(() => call.Audio.AudioInputName == "Microphone", "the default microphone taken");
        await call.Audio.Dispose();
    }

    private sealed class Call : IDisposable
    {
        public readonly AudioBridgeCrossPlatformIntegration Audio = new(new List<RTCIceServer>());
        public readonly Inbox<AudioBridgeEventMessage> Success = new();
        public readonly Inbox<AudioErrorEventMessage> SourceErrors = new();
        private readonly JanusConnection _janus;

        public Call(string microphone)
        {
            PulseAudio.EnsureRunning();
            _janus = new JanusConnection();
            // These inboxes serve only the setup steps inside the constructor, so they stay local.
            var created = new Inbox<AudioBridgeEventMessage>();
            var joined = new Inbox<AudioBridgeEventMessage>();
            Audio.AudioInputName = microphone;
            Audio.AudioOutputName = "Speaker";
            // Every handler is attached before Init and the attach call, so no early event is
            // lost.
            Audio.ROOM_CREATED += created.Add;
            Audio.ROOM_JOINED_EVENT += joined.Add;
            Audio.JOIN_SUCCESS_EVENT += Success.Add;
            Audio.ON_AUDIO_SOURCE_ERROR += SourceErrors.Add;
            _janus.Session.Plugin_Ready += Audio.PluginReady;
            Audio.Init(_janus.Transport, _janus.Client, _janus.Session);
            Audio.AttachAudioBridgePlugin();
            // A handle id of 0 means the attach reply has not arrived yet.
            Wait.Until(() => Audio.AudioBridgeHandleId != 0, "audio bridge attached");
            // NextInt64 draws from 1,000,000 up to 999,999,999, which keeps room and user ids from
            // clashing between runs on the shared server.
            long room = Random.Shared.NextInt64(1_000_000, 1_000_000_000), me = Random.Shared.NextInt64(1_000_000, 1_000_000_000);
            Audio.CreateRoom(room);
            created.Next(_ => true, "ROOM_CREATED");
            Audio.Join(me, me.ToString(), room, false);
            joined.Next(_ => true, "ROOM_JOINED_EVENT");
            // The constructor cannot await, so Wait blocks until the offer has been sent.
            Audio.SendOffer().Wait();
        }

        public void Dispose()
        {
            // The room is destroyed while the Janus session is still open, before the connection
            // is disposed.
            Audio.DestroyRoom();
            _janus.Dispose();
        }
    }
}
