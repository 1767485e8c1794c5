/*
 * Runs a publisher through a live Janus VideoRoom. It creates a VP9 room over Janus's HTTP API,
 * joins it through the integration and publishes the camera. It then switches to screen capture,
 * turns video off and checks that frames stop. The integration's events feed Inbox queues that the
 * test waits on with Next, while Wait.Until polls plugin and peer connection state. The finally
 * block disposes the publisher and destroys the room even when a step fails.
 */
using System.Net.Http.Json;
using CommNet.Tests.Janus;
using CSharp.WebRTC.FFmpeg.CrossPlatform.Integration;
using CSharp.WebRTC.Interfaces;
using Newtonsoft.Json.Linq;
using SIPSorcery.Net;
using SIPSorceryMedia.FFmpeg;
using Sharp.Janus.Client.Plugins;
using Sharp.Janus.Client.ResponseRequest;
using Xunit;

namespace CommNet.Tests.Video;

[Collection("Janus")]
public class VideoRoomTests
{
    /// <summary>Shows the publisher's peer connection, which the integration keeps to itself.</summary>
    private sealed class Publisher : VideoRoomCrossPlatformIntegration
    {
        public Publisher(long pubId, long roomId) : base(pubId, roomId, new List<CSharp.WebRTC.Interfaces.RTCIceServer>()) { }
        /// <summary>
        /// Null until PublishVideo creates the publisher's WebRTC object; the null-conditional
        /// chain in the answer wait tolerates that.
        /// </summary>
        public RTCPeerConnection PeerConnection => (RTCPeerConnection)_pub_webRTC?.PeerConnection;
    }

    [Fact]
    public async Task Publisher_sends_the_camera_then_the_screen_then_mutes()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            Environment.SetEnvironmentVariable("DISPLAY", ":99"); // Xvfb of stubs/services.sh
        var monitor = FFmpegMonitorManager.GetMonitorDevices().FirstOrDefault();
        Assert.True(monitor != null, "no X display: start Xvfb with stubs/services.sh");
        var camera = FFmpegCameraManager.GetCameraDevices().Single();
        // A random room id keeps runs from colliding with rooms left on the server, and the
        // publisher id is the next number: room 5000000 gives publisher 5000001.
        long roomId = Random.Shared.NextInt64(1_000_000, 1_000_000_000), pubId = roomId + 1;
        // CSharp.WebRTC.FFmpeg.CrossPlatform.Integration offers VP9 only, so the room is a VP9 room, as the rooms of a call are.
        await VideoRoomRequest(new { request = "create", room = roomId, videocodec = "vp9" });

        using var janus = new JanusConnection();
        var video = new Publisher(pubId, roomId);
        var joined = new Inbox<VideoRoomEventMessage>();
        var frames = new Inbox<UpdateVideoFrameEventArgs>();
        var unpublished = new Inbox<VideoRoomEventMessage>();
        var replies = new Inbox<JObject>();
        // Handlers are attached before Init and the join, so no early event is missed.
        video.ROOM_JOINED_EVENT += joined.Add;
        var frameCount = 0;
        video.UPDATE_VIDEO_FRAME += frames.Add;
        video.UPDATE_VIDEO_FRAME += (_, _) => Interlocked.Increment(ref frameCount);
        video.UNPUBLISH_EVENT += unpublished.Add;
        // As VideoRoomService wires it.
        janus.Session.Plugin_Ready += video.Plugin_Ready;
        video.Init(janus.Transport, janus.Client, janus.Session);
        video.AttachVideoPlugin(pubId);
        JanusVideoRoomPlugin plugin = null;
        // The assignment inside the condition keeps the ready VideoRoom plugin, whose HandleId
        // PublishVideo needs.
        Wait.Until(() => (plugin = janus.Session.Plugins.Values.OfType<JanusVideoRoomPlugin>().FirstOrDefault(p => p.IsPluginReady)) != null, "plugin ready");
        try
        {
            video.JoinAsPublisher(pubId, pubId.ToString(), roomId, false);
            // Filtering on the room id skips join events from any other room.
            joined.Next(e => e.plugindata.data.room == roomId, "joined");

            video.WebCamName = camera.Name;
            await video.PublishVideo(plugin.HandleId.Value);
            Wait.Until(() => video.PeerConnection?.remoteDescription?.type == RTCSdpType.answer
                             && video.PeerConnection.connectionState == RTCPeerConnectionState.connected, "Janus's answer set");
            Assert.Contains("VP9/90000", video.PeerConnection.remoteDescription.sdp);

            await video.StartVideoSource();
            // A width of 640 picks camera frames out of the local ones.
            frames.Next(f => f.IsLocal && f.RawImage.Width == 640, "camera frames");
            Assert.True(Helper.IsCameraInUse(camera.Path));

            await video.ShowScreenShare(monitor.Name, 1280, 720);
            // Frames must match the monitor's own size, not the 1280x720 passed in, and the camera
            // must be released.
            frames.Next(f => f.IsLocal && f.RawImage.Width == monitor.Rect.Width && f.RawImage.Height == monitor.Rect.Height, "screen frames");
            Assert.False(Helper.IsCameraInUse(camera.Path));

            // Video off, as VideoRoomService.MutePubVideo(false, camera) does it.
            janus.Transport.MessageReveivedEvent += (_, m) => replies.Add(null, JObject.Parse(m.Response));
            // The reply handler above is in place before this call, so the configure
            // acknowledgement is not missed.
            video.MutePubVideo(false);
            replies.Next(r => (string)r.SelectToken("plugindata.data.configured") == "ok", "configure acknowledged");
            await video.ChangeVideoSource();
            unpublished.Next(_ => true, "UNPUBLISH_EVENT");
            // Frames already in flight get 150 ms to arrive, and after that the count must stay
            // the same for 400 ms. Volatile.Read pairs with the Interlocked increment made in the
            // frame handler.
            Thread.Sleep(150);
            var seen = Volatile.Read(ref frameCount);
            Thread.Sleep(400);
            Assert.Equal(seen, Volatile.Read(ref frameCount));
        }
        finally
        {
            await video.Dispose();
            await VideoRoomRequest(new { request = "destroy", room = roomId });
        }
    }

    /// <summary>One synchronous VideoRoom request over Janus's HTTP API, in a session of its own.</summary>
    private static async Task VideoRoomRequest(object body)
    {
        // Every call opens a new HttpClient and a session of its own, which it destroys before
        // checking the reply.
        using var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8088/janus/") };
        async Task<JObject> Post(string path, object message)
        {
            var response = await http.PostAsJsonAsync(path, message);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }
        var session = (long)(await Post("", new { janus = "create", transaction = "c" }))["data"]["id"];
        var handle = (long)(await Post($"{session}", new { janus = "attach", plugin = "janus.plugin.videoroom", transaction = "a" }))["data"]["id"];
        // The VideoRoom body goes in a Janus message on the attached handle; the reply's
        // plugindata carries the result or an error.
        var reply = await Post($"{session}/{handle}", new { janus = "message", transaction = "m", body });
        await Post($"{session}", new { janus = "destroy", transaction = "d" });
        // The error check comes after the session is destroyed, so a failing request still cleans
        // up.
        Assert.True(reply.SelectToken("plugindata.data.error") == null, reply.ToString());
    }
}
