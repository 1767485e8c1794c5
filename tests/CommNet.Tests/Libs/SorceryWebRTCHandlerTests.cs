/*
 * Drives SorceryWebRTCHandler against plain SIPSorcery RTCPeerConnections. NewHandler creates the
 * handler and its peer connection with one VP8 track, along with lists that record the SDPs it
 * sends and its connected and closed events; RemotePeer builds the other side. The tests run the
 * offer and answer exchange in both roles, check signaling state and events after each step, and
 * check that malformed remote descriptions change nothing.
 */
using CSharp.Sorcery.WebRTC;
using CSharp.WebRTC.Interfaces;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using Xunit;

namespace CommNet.Tests.Libs;

public class SorceryWebRTCHandlerTests
{
    private static readonly List<VideoFormat> Vp8 = new() { new VideoFormat(VideoCodecsEnum.VP8, 96) };

    private static (SorceryWebRTCHandler handler, RTCPeerConnection pc, List<WebRtcSdp> sent, List<string> events) NewHandler(MediaStreamStatusEnum video)
    {
        var handler = new SorceryWebRTCHandler(new List<CSharp.WebRTC.Interfaces.RTCIceServer>());
        handler.CreatePeerConnection();
        var pc = (RTCPeerConnection)handler.PeerConnection;
        // The track's direction sets the role: SendOnly for a publisher that offers, RecvOnly for
        // a subscriber that answers.
        pc.addTrack(new MediaStreamTrack(Vp8, video));
        var sent = new List<WebRtcSdp>();
        var events = new List<string>();
        handler.LocalSdpReadytoSend += (_, sdp) => sent.Add(sdp);
        handler.OnPeerConnectionConnected += (_, _) => events.Add("connected");
        handler.OnPeerConnectionClose += (_, _) => events.Add("closed");
        return (handler, pc, sent, events);
    }

    private static RTCPeerConnection RemotePeer(MediaStreamStatusEnum video)
    {
        var remote = new RTCPeerConnection(new RTCConfiguration(), 0, null, false);
        remote.addTrack(new MediaStreamTrack(Vp8, video));
        return remote;
    }

    [Fact]
    public async Task Publisher_offers_then_takes_the_answer_and_connects()
    {
        var (handler, pc, sent, events) = NewHandler(MediaStreamStatusEnum.SendOnly);

        await handler.CreateOffer();

        var offer = Assert.Single(sent);
        Assert.Equal(WebRTCMessageType.Offer, offer.MessageType);
        Assert.StartsWith("v=0\r\n", offer.Content);
        Assert.Contains("m=video 9 UDP/TLS/RTP/SAVPF 96\r\n", offer.Content);
        // The sent offer is exactly the local description the handler set.
        Assert.Equal(offer.Content, pc.localDescription.sdp);

        var remote = RemotePeer(MediaStreamStatusEnum.RecvOnly);
        // A receive-only remote peer takes the offer and produces the answer that is fed back to
        // the handler.
        Assert.Equal(SetDescriptionResultEnum.OK, remote.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offer.Content }));
        await handler.SetRemoteDescription(Jsep.GetJsep(VideoCallType.ANSWER, remote.createAnswer(null).sdp));

        // Taking the answer ends the exchange in stable and raises connected once, already by the
        // time the await returns.
        Assert.Equal(RTCSignalingState.stable, pc.signalingState);
        Assert.Equal(new[] { "connected" }, events);
    }

    [Fact]
    public async Task Subscriber_takes_the_remote_offer_connects_and_answers()
    {
        var (handler, pc, sent, events) = NewHandler(MediaStreamStatusEnum.RecvOnly);
        var offer = RemotePeer(MediaStreamStatusEnum.SendOnly).createOffer(null);

        await handler.SetRemoteDescription(Jsep.GetJsep(VideoCallType.OFFER, offer.sdp));
        // With a remote offer, connected is raised when the description is set, before any answer
        // exists.
        Assert.Equal(new[] { "connected" }, events);

        await handler.CreateAnswer();
        var answer = Assert.Single(sent);
        Assert.Equal(WebRTCMessageType.Answer, answer.MessageType);
        // The single media section, mid 0, is answered receive-only.
        Assert.Contains("a=mid:0\r\na=recvonly\r\n", answer.Content);
        Assert.Equal(answer.Content, pc.localDescription.sdp);
        Assert.Equal(RTCSignalingState.stable, pc.signalingState);

        // Closing the SIPSorcery connection directly is enough for the handler to raise closed.
        pc.Close("hang up");
        Assert.Equal(new[] { "connected", "closed" }, events);
    }

    [Fact]
    public async Task Dispose_closes_the_connected_peer_connection()
    {
        var (handler, pc, _, _) = NewHandler(MediaStreamStatusEnum.RecvOnly);
        await handler.SetRemoteDescription(Jsep.GetJsep(VideoCallType.OFFER, RemotePeer(MediaStreamStatusEnum.SendOnly).createOffer(null).sdp));

        // After a completed remote offer, Dispose must close the underlying connection.
        handler.Dispose();

        Assert.Equal(RTCPeerConnectionState.closed, pc.connectionState);
    }

    /// <summary>
    /// Three bad inputs: text that is not SDP, an answer whose SDP has no ICE credentials or
    /// fingerprint, and an empty offer while a local offer is pending.
    /// </summary>
    [Theory]
    [InlineData("answer", "not an sdp")]
    [InlineData("answer", "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=video 9 UDP/TLS/RTP/SAVPF 96\r\na=rtpmap:96 VP8/90000\r\n")]
    [InlineData("offer", "")]
    public async Task A_malformed_remote_description_is_refused_and_nothing_starts(string type, string sdp)
    {
        var (handler, pc, _, events) = NewHandler(MediaStreamStatusEnum.SendOnly);
        await handler.CreateOffer();

        // The handler must not throw; the description is refused, so the state stays
        // have_local_offer and no event is raised.
        await handler.SetRemoteDescription(Jsep.GetJsep(type, sdp));

        Assert.Null(pc.remoteDescription);
        Assert.Equal(RTCSignalingState.have_local_offer, pc.signalingState);
        Assert.Empty(events);
    }
}
