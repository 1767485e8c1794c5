// Stand-in for the SIPSorcery package (namespace SIPSorcery.Net), which is not served: a plain WebRTC
// peer connection. It negotiates SDP for real (offers and answers for the tracks added, random ICE
// credentials and a DTLS fingerprint, checks of the remote description against the signalling state) but
// has no media, ICE or DTLS transport: no candidates are gathered, no packets are sent or received, and
// Start and Close only drive the state events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net
{
    public class RTCPeerConnection
    {
        private readonly List<MediaStreamTrack> _tracks = new List<MediaStreamTrack>();
        private readonly RTCConfiguration _configuration;
        private readonly string _iceUfrag = RandomText(8);
        private readonly string _icePwd = RandomText(24);
        private readonly string _fingerprint = string.Join(":", SHA256.HashData(RandomNumberGenerator.GetBytes(64)).Select(b => b.ToString("X2")));
        private readonly ulong _sessionId = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8)) >> 2;
        private int _sdpVersion;

        public RTCSignalingState signalingState { get; private set; } = RTCSignalingState.stable;
        public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;
        public RTCSessionDescriptionInit localDescription { get; private set; }
        public RTCSessionDescriptionInit remoteDescription { get; private set; }

        public event Action<RTCPeerConnectionState> onconnectionstatechange;
        public event Action<RTCIceConnectionState> oniceconnectionstatechange;
        /// <summary>Never raised: the stand-in gathers no ICE candidates.</summary>
        public event Action<RTCIceCandidate> onicecandidate;
        /// <summary>Never raised: no RTP is received, so no media times out.</summary>
        public event Action<SDPMediaTypesEnum> OnTimeout;
        /// <summary>Never raised: no RTP is received.</summary>
        public event Action<IPEndPoint, uint, byte[], VideoFormat> OnVideoFrameReceived;
        /// <summary>Raised by setRemoteDescription with the video formats both sides share, in the remote order.</summary>
        public event Action<List<VideoFormat>> OnVideoFormatsNegotiated;

        public RTCPeerConnection(RTCConfiguration configuration, int bindPort, PortRange portRange, bool videoAsPrimary)
        {
            _configuration = configuration;
        }

        public void addTrack(MediaStreamTrack track)
        {
            ThrowIfClosed();
            _tracks.Add(track);
        }

        /// <summary>No media transport: the encoded sample is dropped.</summary>
        public void SendVideo(uint durationRtpUnits, byte[] sample)
        {
        }

        /// <summary>An offer with one m-line per track added (mids 0, 1, ...), all bundled.</summary>
        public RTCSessionDescriptionInit createOffer(RTCOfferOptions options)
        {
            ThrowIfClosed();
            var media = _tracks.Select((t, i) => MediaLines(t.Kind.ToString(), "UDP/TLS/RTP/SAVPF", t.Capabilities, null, i.ToString(),
                Direction(Sends(t.StreamStatus), Receives(t.StreamStatus)), "actpass")).ToList();
            return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = Session(Enumerable.Range(0, _tracks.Count).Select(i => i.ToString()), media) };
        }

        /// <summary>Answers each m-line of the remote offer in its order and with its mid: the offered formats a
        /// local track of that kind shares, the direction both sides allow; an m-line without one is rejected.</summary>
        public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions options)
        {
            ThrowIfClosed();
            if (signalingState != RTCSignalingState.have_remote_offer) throw new InvalidOperationException($"No remote offer to answer (signalling state {signalingState}).");
            var offer = Sdp.Parse(remoteDescription.sdp);
            var used = new List<MediaStreamTrack>();
            var bundle = new List<string>();
            var media = new List<string>();
            for (int i = 0; i < offer.Media.Count; i++)
            {
                var m = offer.Media[i];
                string mid = m.Attr("mid") ?? i.ToString();
                var track = m.Port == 0 ? null : _tracks.FirstOrDefault(t => t.Kind.ToString() == m.Kind && !used.Contains(t));
                var formats = track == null ? new List<SDPAudioVideoMediaFormat>() : m.Formats.Where(f => track.Capabilities.Any(c => c.Matches(f))).ToList();
                if (formats.Count == 0)
                {
                    media.Add(MediaLines(m.Kind, m.Proto, formats, m.Fmts[0], mid, "inactive", null));
                    continue;
                }
                used.Add(track);
                bundle.Add(mid);
                string remote = offer.Direction(m);
                string direction = Direction(Sends(track.StreamStatus) && remote is "sendrecv" or "recvonly", Receives(track.StreamStatus) && remote is "sendrecv" or "sendonly");
                media.Add(MediaLines(m.Kind, m.Proto, formats, null, mid, direction, offer.Attr("setup", m) == "active" ? "passive" : "active"));
            }
            return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = Session(bundle, media) };
        }

        /// <summary>Sets an offer (in stable) or an answer (to a remote offer); throws on text that is not
        /// SDP or a type the signalling state does not allow.</summary>
        public Task setLocalDescription(RTCSessionDescriptionInit description)
        {
            ThrowIfClosed();
            if (Sdp.Parse(description?.sdp) == null) throw new ArgumentException("The local description is not an SDP.");
            if (description.type == RTCSdpType.offer && signalingState is RTCSignalingState.stable or RTCSignalingState.have_local_offer)
                signalingState = RTCSignalingState.have_local_offer;
            else if (description.type == RTCSdpType.answer && signalingState == RTCSignalingState.have_remote_offer)
                signalingState = RTCSignalingState.stable;
            else
                throw new InvalidOperationException($"A local {description.type} cannot be set in signalling state {signalingState}.");
            localDescription = description;
            return Task.CompletedTask;
        }

        /// <summary>Checks and keeps the remote description: an offer in stable (or replacing a remote
        /// offer), an answer only to a local offer with as many m-lines.</summary>
        public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
        {
            if (signalingState == RTCSignalingState.closed) return SetDescriptionResultEnum.Closed;
            var sdp = Sdp.Parse(description?.sdp);
            if (sdp == null) return SetDescriptionResultEnum.NotSdp;
            if (sdp.Media.Count == 0) return SetDescriptionResultEnum.NoRemoteMedia;
            if (sdp.Media.Any(m => m.Port != 0 && sdp.Attr("fingerprint", m) == null)) return SetDescriptionResultEnum.DtlsFingerprintMissing;
            if (description.type == RTCSdpType.offer)
            {
                if (signalingState == RTCSignalingState.have_local_offer) return SetDescriptionResultEnum.WrongSdpTypeForState;
                signalingState = RTCSignalingState.have_remote_offer;
            }
            else
            {
                if (signalingState != RTCSignalingState.have_local_offer) return SetDescriptionResultEnum.WrongSdpTypeForState;
                if (sdp.Media.Count != Sdp.Parse(localDescription.sdp).Media.Count) return SetDescriptionResultEnum.MediaMismatch;
                signalingState = RTCSignalingState.stable;
            }
            remoteDescription = description;

            var negotiated = sdp.Media.Where(m => m.Kind == "video" && m.Port != 0).SelectMany(m => m.Formats)
                .Where(f => _tracks.Any(t => t.Kind == SDPMediaTypesEnum.video && t.Capabilities.Any(c => c.Matches(f))))
                .Select(f => (format: f, ok: Enum.TryParse(f.Rtpmap.Split('/')[0], true, out VideoCodecsEnum codec), codec))
                .Where(f => f.ok)
                .Select(f => new VideoFormat(f.codec, f.format.ID, int.Parse(f.format.Rtpmap.Split('/')[1])))
                .ToList();
            if (negotiated.Count > 0) OnVideoFormatsNegotiated?.Invoke(negotiated);
            return SetDescriptionResultEnum.OK;
        }

        /// <summary>Brings the connection to connected once a remote description is set (there is no ICE or
        /// DTLS to run, so it connects at once).</summary>
        public Task Start()
        {
            ThrowIfClosed();
            if (remoteDescription == null) throw new InvalidOperationException("Start needs a remote description.");
            if (connectionState != RTCPeerConnectionState.connected)
            {
                oniceconnectionstatechange?.Invoke(RTCIceConnectionState.checking);
                SetState(RTCPeerConnectionState.connecting);
                oniceconnectionstatechange?.Invoke(RTCIceConnectionState.connected);
                SetState(RTCPeerConnectionState.connected);
            }
            return Task.CompletedTask;
        }

        public void Close(string reason)
        {
            if (signalingState == RTCSignalingState.closed) return;
            signalingState = RTCSignalingState.closed;
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.closed);
            SetState(RTCPeerConnectionState.closed);
        }

        private void SetState(RTCPeerConnectionState state)
        {
            connectionState = state;
            onconnectionstatechange?.Invoke(state);
        }

        private void ThrowIfClosed()
        {
            if (signalingState == RTCSignalingState.closed) throw new InvalidOperationException("The peer connection is closed.");
        }

        private string Session(IEnumerable<string> bundle, List<string> media)
        {
            var sb = new StringBuilder();
            sb.Append($"v=0\r\no=- {_sessionId} {++_sdpVersion} IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
            if (bundle.Any()) sb.Append($"a=group:BUNDLE {string.Join(' ', bundle)}\r\n");
            // The credentials also stand at session level, for readers (Janus) that take them from the
            // first m-line, which may be a rejected one.
            sb.Append($"a=ice-ufrag:{_iceUfrag}\r\na=ice-pwd:{_icePwd}\r\na=fingerprint:sha-256 {_fingerprint}\r\na=msid-semantic: WMS\r\n");
            media.ForEach(m => sb.Append(m));
            return sb.ToString();
        }

        /// <summary>One m-section; with no formats it is a rejected one (port 0, the given format).</summary>
        private string MediaLines(string kind, string proto, List<SDPAudioVideoMediaFormat> formats, string rejectedFormat, string mid, string direction, string setup)
        {
            var sb = new StringBuilder();
            if (formats.Count == 0)
            {
                sb.Append($"m={kind} 0 {proto} {rejectedFormat}\r\nc=IN IP4 0.0.0.0\r\na=mid:{mid}\r\na=inactive\r\n");
                return sb.ToString();
            }
            sb.Append($"m={kind} 9 {proto} {string.Join(' ', formats.Select(f => f.ID))}\r\nc=IN IP4 0.0.0.0\r\n");
            sb.Append($"a=ice-ufrag:{_iceUfrag}\r\na=ice-pwd:{_icePwd}\r\na=ice-options:trickle\r\n");
            sb.Append($"a=fingerprint:sha-256 {_fingerprint}\r\na=setup:{setup}\r\na=mid:{mid}\r\na={direction}\r\na=rtcp-mux\r\n");
            foreach (var f in formats)
            {
                sb.Append($"a=rtpmap:{f.ID} {f.Rtpmap}\r\n");
                if (f.Fmtp != null) sb.Append($"a=fmtp:{f.ID} {f.Fmtp}\r\n");
            }
            return sb.ToString();
        }

        private static bool Sends(MediaStreamStatusEnum status) => status is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.SendOnly;

        private static bool Receives(MediaStreamStatusEnum status) => status is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.RecvOnly;

        private static string Direction(bool send, bool receive) => send ? (receive ? "sendrecv" : "sendonly") : (receive ? "recvonly" : "inactive");

        private static string RandomText(int length) =>
            new string(RandomNumberGenerator.GetItems<char>("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length));
    }
}
