using CSharp.WebRTC.Interfaces;
using Newtonsoft.Json.Linq;
using Sharp.Janus.Client;
using Sharp.Janus.Client.Integration;
using Sharp.Janus.Client.Plugins;
using Sharp.Janus.Client.ResponseRequest;
using Sharp.Janus.Client.Transports;
using System.Reflection;
using Xunit;

namespace CommNet.Tests.Janus;

[Collection("Janus")]
public class JanusTests
{
    /// <summary>
    /// Ids fall between 1,000,000 and 999,999,999, so rooms and participants of separate tests and
    /// runs on the same server are unlikely to clash.
    /// </summary>
    private static long NewId() => Random.Shared.NextInt64(1_000_000, 1_000_000_000);

    [Fact]
    public void Session_is_created_and_kept_alive()
    {
        var transport = new WebSocketJanusTransport(JanusFixture.Url);
        // A 0.3-second refresh interval lets the two keepalive acks below arrive well inside the
        // 15-second timeout.
        var client = new JanusClient(transport, new List<RTCIceServer>(), null, null, refreshIntervalInSeconds: 0.3);
        var created = new Inbox<JanusBaseResponse>();
        var received = new Inbox<JanusMsgRcvdEventArgs>();
        // Subscribed before the session exists, so no message from the socket is missed.
        transport.MessageReveivedEvent += received.Add;
        // Subscribed after CreateSession, as Comm.Net does: the reply comes back over the socket later.
        var session = client.CreateSession();
        session.Session_Created += created.Add;
        try
        {
            // The data.id of the create reply is the new session's id, and the session must have
            // taken the same value.
            var id = created.Next(_ => true, "Session_Created").data.id;
            Assert.Equal(id, session.SessionId);
            session.StartKeepAlive();
            // Each pass takes messages until one is an ack for this session; every other message
            // is dropped.
            for (var i = 0; i < 2; i++)
                received.Next(m => JObject.Parse(m.Response).Value<string>("janus") == "ack" &&
                                   JObject.Parse(m.Response).Value<long?>("session_id") == session.SessionId, "keepalive ack");
            Assert.True(session.IsServerUp);
        }
        finally { session.Dispose(); transport.Dispose(); }
    }

    [Fact]
    public void Unreachable_server_is_reported_as_down()
    {
        // Nothing is expected to accept on port 1, so the transport's connection fails.
        var transport = new WebSocketJanusTransport("ws://127.0.0.1:1");
        var down = new Inbox<JanusError>();
        transport.Janus_Server_Down += down.Add;
        var session = new JanusClient(transport, new List<RTCIceServer>()).CreateSession();
        // The Janus_Server_Down error text must contain "not connected".
        Assert.Contains("not connected", down.Next(_ => true, "Janus_Server_Down").ErrorMessage);
        Assert.False(session.IsServerUp);
        session.Dispose();
    }

    [Fact]
    public void Disposing_one_session_leaves_the_other_sessions_of_the_client_working()
    {
        // Attach below waits for a handle id, so a first session broken by disposing the second
        // one shows up as a timeout.
        using var janus = new JanusConnection();
        var other = janus.Client.CreateSession();
        Wait.Until(() => other.SessionId.HasValue, "second session created");
        other.Dispose();
        janus.Attach<JanusEchoTestPlugin>();
    }

    [Fact]
    public void Transport_disposed_while_a_reconnect_waits_does_not_connect_again()
    {
        var transport = new WebSocketJanusTransport(JanusFixture.Url);
        var connected = 0;
        // Counts connects after construction. The reflection below reads the private static
        // _socket field, so renaming or retyping it breaks this test.
        transport.WEB_SOCKET_CONNECTED += (_, _) => connected++;
        // The socket closes (as when the connection drops), which schedules a reconnect a second later.
        var socket = typeof(WebSocketJanusTransport).GetField("_socket", BindingFlags.NonPublic | BindingFlags.Static)!;
        ((Phoenix.Socket)socket.GetValue(null)!).Disconnect();
        // Disposing right after the drop must cancel the pending reconnect. The two-second sleep
        // outlasts the one-second delay; after it, no connected event may have fired and the
        // static field must be cleared.
        transport.Dispose();
        Thread.Sleep(2000);
        Assert.Equal(0, connected);
        Assert.Null(socket.GetValue(null));
    }

    [Fact]
    public void Server_down_reaches_the_room_integrations()
    {
        var transport = new WebSocketJanusTransport("ws://127.0.0.1:1");
        var video = new VideoRoom();
        var audio = new AudioBridge();
        var down = new List<JanusError>();
        video.Janus_Server_Down += (_, e) => down.Add(e);
        audio.JANUS_SERVER_DOWN += (_, e) => down.Add(e);
        video.Init(transport, null, null);
        audio.Init(transport, null, null);
        // Sending on the unreachable transport raises Janus_Server_Down, which each integration
        // forwards. The count is checked right after Send returns, so both events must fire before
        // then.
        transport.Send("{}");
        Assert.Equal(2, down.Count);
    }

    [Fact]
    public void AudioBridge_join_muted_is_muted_in_the_room()
    {
        using var janus = new JanusConnection();
        var alice = janus.Attach<JanusAudioBridgePlugin>();
        var events = new Inbox<AudioBridgeEventMessage>();
        alice.Message_Handler += events.Add;
        long room = NewId(), me = NewId();
        alice.CreateRoom(room);
        // plugindata?. skips events that carry no plugin data.
        events.Next(e => e.plugindata?.data.audiobridge == "created", "created");
        // The last argument asks for a muted join; the participants list must then hold this id
        // exactly once, marked muted.
        alice.Join("alice", room, me, true);
        events.Next(e => e.plugindata?.data.audiobridge == "joined", "joined");
        alice.GetParticipants(room);
        var listed = events.Next(e => e.plugindata?.data.audiobridge == "participants", "participants");
        Assert.True(listed.plugindata.data.participants.Single(p => p.id == me).muted);
        alice.DestroyRoom();
    }

    [Fact]
    public void AudioBridge_rejoin_after_left_is_reported_though_a_media_notice_came_between()
    {
        using var janus = new JanusConnection();
        var audio = new AudioBridge();
        var rejoined = new Inbox<AudioBridgeEventMessage>();
        audio.RE_JOIN_SUCCESS += rejoined.Add;
        // Subscribed before the attach, since the wait below depends on the ready event setting
        // AudioBridgeHandleId.
        janus.Session.Plugin_Ready += audio.PluginReady;
        audio.Init(janus.Transport, janus.Client, janus.Session);
        audio.AttachAudioBridgePlugin();
        Wait.Until(() => audio.AudioBridgeHandleId != 0, "audiobridge attached");

        // Left, then the media of the old peer stops, then the rejoin's configure is acknowledged.
        var data = "'plugindata':{'plugin':'janus.plugin.audiobridge','data':{'room':1,";
        // The three notices are fed straight into the plugin's handler in this order, without
        // going through the server: a left event, a media notice that audio is no longer received,
        // then an ok result for the rejoin's configure. Json.NET accepts the single-quoted JSON.
        // RE_JOIN_SUCCESS must still be raised even though the media notice came between left and
        // the result.
        foreach (var notice in new[] { "{'janus':'event'," + data + "'audiobridge':'left','id':2}}}",
                                       "{'janus':'media','type':'audio','receiving':false}",
                                       "{'janus':'event'," + data + "'audiobridge':'event','result':'ok'}}}" })
            janus.Session.Plugins[audio.AudioBridgeHandleId].OnEventMessageHandle(notice);
        rejoined.Next(_ => true, "RE_JOIN_SUCCESS");
    }

    [Fact]
    public async Task Rejected_answers_reach_the_exception_events()
    {
        using var janus = new JanusConnection();
        long room = NewId(), me = NewId();
        // Reject is read when the integration builds its OfferPeer, so it must be set in the
        // initializer; both peers then throw from SetRemoteDescription.
        var audio = new AudioBridge { Reject = true };
        var audioFailed = new Inbox<AudioBridgeEventMessage>();
        audio.JANUS_EXCEPTION_OCCURED += audioFailed.Add;
        var video = new VideoRoom { RoomId = room };
        var videoFailed = new Inbox<VideoRoomEventMessage>();
        video.Janus_Exception_Occured += videoFailed.Add;
        var joined = new Inbox<VideoRoomEventMessage>();
        video.ROOM_JOINED_EVENT += joined.Add;
        janus.Session.Plugin_Ready += audio.PluginReady;
        janus.Session.Plugin_Ready += video.Plugin_Ready;
        audio.Init(janus.Transport, janus.Client, janus.Session);
        video.Init(janus.Transport, janus.Client, janus.Session);
        audio.AttachAudioBridgePlugin();
        video.AttachVideoPlugin(me);
        // Two plugins on the session means the video handle is attached as well.
        Wait.Until(() => audio.AudioBridgeHandleId != 0 && janus.Session.Plugins.Count == 2, "plugins attached");

        audio.CreateRoom(room);
        video.CreateRoom(room);
        audio.Join(me, "alice", room, false);
        video.JoinAsPublisher(me, "alice", room, false);
        // The publisher must have joined before the video offer is sent.
        joined.Next(_ => true, "videoroom joined");
        await audio.SendOffer();
        await video.SendOffer();
        // Each answer arrives with a jsep; the peer's "rejected" exception must come out through
        // the exception event with that message.
        Assert.Equal("rejected", audioFailed.Next(e => e.jsep != null, "audio exception").ExceptionMessage);
        Assert.Equal("rejected", videoFailed.Next(e => e.jsep != null, "video exception").ExceptionMessage);
        audio.DestroyRoom();
        video.DestroyRoom();
    }

    [Fact]
    public void VideoCall_peer_list_is_kept_and_dispose_without_a_call_works()
    {
        var call = new VideoCall();
        // This integration is set up from the URL alone, without the shared connection.
        call.Init(JanusFixture.Url);
        var lists = new Inbox<UpdateParticipantListEventArgs>();
        call.Update_Participant_List += lists.Add;
        var me = "alice-" + NewId();
        call.Register(me);
        call.GetPeerList();
        lists.Next(_ => true, "peer list");
        // Participants lists the names the integration kept from the peer list.
        Assert.Contains(me, call.Participants);
        // Disposed while no call was ever placed.
        call.Dispose();
    }

    [Fact]
    public async Task AudioBridge_room_is_created_joined_answered_muted_and_left()
    {
        using var janus = new JanusConnection();
        // A second participant on the same session, attached before the integration listens for handles.
        var bob = janus.Attach<JanusAudioBridgePlugin>();
        var audio = new AudioBridge();
        var events = new Inbox<AudioBridgeEventMessage>();
        audio.ROOM_CREATED += events.Add;
        audio.ROOM_JOINED_EVENT += events.Add;
        audio.JOIN_SUCCESS_EVENT += events.Add;
        audio.LEFT_ROOM += events.Add;
        var muted = new Inbox<AudioBridgeMutedEventMessage>();
        audio.AUDIO_MUTED_EVENT += muted.Add;
        janus.Session.Plugin_Ready += audio.PluginReady;
        audio.Init(janus.Transport, janus.Client, janus.Session);
        audio.AttachAudioBridgePlugin();
        Wait.Until(() => audio.AudioBridgeHandleId != 0, "audiobridge attached");

        long room = NewId(), me = NewId();
        audio.CreateRoom(room);
        events.Next(e => e.plugindata.data.audiobridge == "created" && e.plugindata.data.room == room, "created");
        audio.Join(me, "alice", room, false);
        events.Next(e => e.plugindata.data.audiobridge == "joined" && e.plugindata.data.id == me, "joined");

        // SendOffer makes OfferPeer raise its fixed audio offer, which the integration sends to
        // Janus; the answer comes back as a JOIN_SUCCESS_EVENT carrying a jsep.
        await audio.SendOffer();
        var answered = events.Next(e => e.jsep != null, "JOIN_SUCCESS_EVENT");
        Assert.Equal("answer", answered.jsep.type);
        // Remote is volatile, so this polling thread sees the jsep stored by SetRemoteDescription.
        Wait.Until(() => audio.Peer.Remote != null, "remote description set");
        // The offer carries no audio-level extension: SendMedia adds it, and Janus takes it up.
        Assert.Contains("urn:ietf:params:rtp-hdrext:ssrc-audio-level", audio.Peer.Remote.sdp);

        // Janus tells the others about a mute, so alice sees bob's.
        long other = NewId();
        // Bob joins on his own handle; the mute notice lists participants, and bob's id must be
        // among them, muted.
        bob.Join("bob", room, other, false);
        bob.Mute(true);
        muted.Next(m => m.participants.Any(p => p.id == other && p.muted), "AUDIO_MUTED_EVENT");

        // Leave must produce a left event before the room is destroyed.
        audio.Leave();
        events.Next(e => e.plugindata.data.audiobridge == "left", "left");
        audio.DestroyRoom();
    }

    [Fact]
    public void VideoRoom_publisher_joins_and_its_offer_is_answered()
    {
        using var janus = new JanusConnection();
        var video = janus.Attach<JanusVideoRoomPlugin>();
        var events = new Inbox<VideoRoomEventMessage>();
        video.Message_Handler += events.Add;
        long room = NewId(), me = NewId();

        video.CreateRoom(room);
        events.Next(e => e.plugindata?.data.videoroom == VideoRoomEventType.CREATED, "created");
        // The PUBLISHER request type joins as a publisher; the joined event must carry this
        // participant id.
        video.JoinAsPublisher("alice", me, VideoRoomRequestType.PUBLISHER, false);
        Assert.Equal(me, events.Next(e => e.plugindata?.data.videoroom == VideoRoomEventType.JOINED, "joined").plugindata.data.id);

        // The video offer is configured on the publisher handle; the reply with a jsep must report
        // configured ok and carry an answer with a video m-line.
        video.SendMedia(Sdp.OfferOf(video: true));
        var answered = events.Next(e => e.jsep != null, "publish answer");
        Assert.Equal("ok", answered.plugindata.data.configured);
        Assert.Equal("answer", answered.jsep.type);
        Assert.Contains("m=video", answered.jsep.sdp);
        video.DestroyRoom();
        // DestroyRoom must be answered with a destroyed event.
        events.Next(e => e.plugindata?.data.videoroom == VideoRoomEventType.DESTROYED, "destroyed");
    }

    [Fact]
    public void Joining_a_missing_room_reaches_the_caller_as_an_error()
    {
        using var janus = new JanusConnection();
        var video = janus.Attach<JanusVideoRoomPlugin>();
        var events = new Inbox<VideoRoomEventMessage>();
        video.Message_Handler += events.Add;
        // No room is created, so this random id names a room the server does not have.
        video.RoomId = NewId();

        video.JoinAsPublisher("alice", NewId(), VideoRoomRequestType.PUBLISHER, false);
        var error = events.Next(e => e.plugindata?.data.error_code != null, "error event").plugindata.data;
        // Janus reports the missing room as error code 426, compared here as a string.
        Assert.Equal("426", error.error_code);
        Assert.Contains("No such room", error.error);
    }

    [Fact]
    public void VideoCall_registers_and_lists_peers()
    {
        using var janus = new JanusConnection();
        var call = janus.Attach<JanusVideoCallPlugin>();
        var events = new Inbox<EventMessage>();
        call.Message_Handler += events.Add;
        var me = "alice-" + NewId();

        call.Register(me);
        // The registered result must echo the name that was sent.
        Assert.Equal(me, events.Next(e => e.plugindata?.data.result?.@event == "registered", "registered").plugindata.data.result.username);
        call.GetPeerList();
        // The peer list must already contain the name just registered.
        Assert.Contains(me, events.Next(e => e.plugindata?.data.result?.list != null, "list").plugindata.data.result.list);
    }

    [Fact]
    public void EchoTest_call_is_answered()
    {
        using var janus = new JanusConnection();
        var echo = janus.Attach<JanusEchoTestPlugin>();
        var events = new Inbox<EchoTestEventMessage>();
        echo.Message_Handler += events.Add;

        // An audio-only offer, which the echo test must accept with result OK and an answer.
        echo.SendMedia(Sdp.OfferOf(video: false));
        var answered = events.Next(e => e.jsep != null, "echotest answer");
        Assert.Equal(EchoTestEventType.OK, answered.plugindata.data.result);
        Assert.Equal("answer", answered.jsep.type);
    }

    [Fact]
    public void Sip_attaches_and_register_reaches_registering_then_fails()
    {
        using var janus = new JanusConnection();
        var sip = janus.Attach<JanusSIPPlugin>();
        var events = new Inbox<SipPluginEventMessage>();
        sip.Message_Handler += events.Add;

        // No SIP server listens on this machine, so the registration cannot succeed.
        sip.Register("sip:alice@127.0.0.1", "secret");
        // The first reply carries sip "event" and a registering result; registration_failed must
        // follow it.
        Assert.Equal("event", events.Next(e => e.result?.@event == EventType.SIP_REGISTERING, "registering").sip);
        events.Next(e => e.result?.@event == "registration_failed", "registration_failed");
    }

    /// <summary>The audio integration with a peer that only hands out a fixed offer and keeps the answer.</summary>
    private sealed class AudioBridge : JanusAudioBridgePluginIntegration
    {
        /// <summary>
        /// Casts the base _webRTC, so it only works after InitWebRTC has put an OfferPeer there.
        /// </summary>
        public OfferPeer Peer => (OfferPeer)_webRTC;
        public bool Reject;

        protected override void InitWebRTC()
        {
            // Copies Reject at creation time. The base handler is subscribed so the fixed offer
            // goes out through the integration's own send path.
            _webRTC = new OfferPeer { Reject = Reject };
            _webRTC.LocalSdpReadytoSend += _webRTC_LocalSdpReadytoSend;
        }

        /// <summary>
        /// Device and connection hooks do nothing, so no audio hardware or real peer connection is
        /// needed.
        /// </summary>
        protected override void _webRTC_OnPeerConnectionClose(object sender, EventArgs e) { }
        protected override void _webRTC_OnPeerConnectionConnected(object sender, EventArgs e) { }
        protected override void CreateAudioDevice() { }
        public override Task ChangeAudioOutputDevice(string newAudioOutput) => Task.CompletedTask;
        public override Task ChangeAudioInputDevice(string newAudioInput) => Task.CompletedTask;
        protected override Task StartAudioVideoDevice() => Task.CompletedTask;
        public override Task Dispose() => Task.CompletedTask;
    }

    /// <summary>The video room integration with a publisher peer that rejects the answer.</summary>
    private sealed class VideoRoom : JanusVideoRoomPluginIntegration
    {
        protected override void InitWebRTC4Pub()
        {
            // Only the publisher peer is an OfferPeer, and it always rejects. The subscriber hooks
            // below do nothing, so no subscriber peer is ever built.
            _pub_webRTC = new OfferPeer { Reject = true };
            _pub_webRTC.LocalSdpReadytoSend += _pub_webRTC_LocalSdpReadytoSend;
        }

        /// <summary>
        /// Camera, screen share and source hooks are no-ops, so the test needs no video hardware.
        /// </summary>
        protected override void CreateVideoCameraDevice() { }
        protected override void CreateVideoSource() { }
        public override Task ChangeVideoSource() => Task.CompletedTask;
        public override Task ChangeVideoCameraDevice(string newDeviceName) => Task.CompletedTask;
        public override Task StartVideoSource() => Task.CompletedTask;
        public override Task ShowScreenShare(string monitorName, int width = 1280, int height = 720) => Task.CompletedTask;
        public override void UpdateDecoderFrameRate(long pluginId, bool isScreenShare) { }
        public override void MuteVideo(bool isMute) { }
        protected override void InitSubPeerConnection(long pluginId) { }
        protected override void SetupRemoteVideoTrack(long pluginId) { }
        protected override void _pub_webRTC_OnPeerConnectionClose(object sender, EventArgs e) { }
        protected override void _pub_webRTC_OnPeerConnectionConnected(object sender, EventArgs e) { }
        protected override void _sub_webRTC_OnPeerConnectionConnected(object sender, EventArgs e) { }
        protected override void _sub_webRTC_OnPeerConnectionClose(object sender, EventArgs e) { }
        protected override Task RemoveSubscriber(long pluginId) => Task.CompletedTask;
        protected override Task Unpublish() => Task.CompletedTask;
        public override Task Dispose() => Task.CompletedTask;
    }

    /// <summary>The video call integration without media; it shows the peers it keeps.</summary>
    private sealed class VideoCall : JanusVideoCallPluginIntegration
    {
        /// <summary>
        /// Exposes the keys of the base class's _participants, the peers the integration keeps.
        /// </summary>
        public IEnumerable<string> Participants => _participants.Keys;
        protected override void InitWebRTC() { }
        protected override void _webRTC_OnPeerConnectionClose(object sender, EventArgs e) { }
        protected override void CreateAudioCaptureDevice() { }
        protected override void CreateVideoCaptureDevice() { }
        protected override void StartAudioVideoDevice() { }
    }

    private sealed class OfferPeer : IWebRtc
    {
        public bool Reject;
        public event EventHandler<WebRtcSdp> LocalSdpReadytoSend;
        public event EventHandler<WebRtcIce> IceCandidateReadytoSend;
        public event EventHandler<EventArgs> OnPeerConnectionConnected;
        public event EventHandler<EventArgs> OnPeerConnectionClose;
        public long PlugInId { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// No underlying connection exists; PeerConnection is always null.
        /// </summary>
        public object PeerConnection => null;
        public volatile Jsep Remote;

        public void CreatePeerConnection() { }
        /// <summary>
        /// Raises the fixed audio offer synchronously, whatever tracks were asked for.
        /// </summary>
        public Task CreateOffer() { LocalSdpReadytoSend?.Invoke(this, Sdp.OfferOf(video: false)); return Task.CompletedTask; }
        /// <summary>
        /// With Reject, the exception is thrown from the call itself rather than returned in a
        /// faulted task. Otherwise the jsep is stored in Remote and a completed task is returned.
        /// </summary>
        public Task SetRemoteDescription(Jsep jsep) => Reject ? throw new InvalidOperationException("rejected") : Task.FromResult(Remote = jsep);
        public Task CreateAnswer() => Task.CompletedTask;
        public void AddIceCandidate(WebRtcIce iceCandidate) { }
        public void Dispose() { }
    }
}
