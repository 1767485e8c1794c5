// Stand-in for the SIPSorcery package (namespace SIPSorcery.Net), which is not served: the configuration,
// description, candidate, track and state types that CommNet's code names, written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net
{
    public enum RTCSdpType { offer, answer }

    /// <summary>The result of setRemoteDescription: OK, or why the description was refused.</summary>
    public enum SetDescriptionResultEnum { OK, NotSdp, NoRemoteMedia, DtlsFingerprintMissing, WrongSdpTypeForState, MediaMismatch, Closed }

    public enum RTCSignalingState { stable, have_local_offer, have_remote_offer, closed }

    public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }

    public enum RTCIceConnectionState { @new, checking, connected, completed, disconnected, failed, closed }

    public enum RTCIceCandidateType { host, srflx, prflx, relay }

    public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }

    public enum SDPMediaTypesEnum { audio, video, application }

    public class RTCIceServer
    {
        public string urls;
        public string username;
        public string credential;
    }

    public class RTCConfiguration
    {
        public List<RTCIceServer> iceServers;
        public bool X_DisableExtendedMasterSecretKey;
    }

    /// <summary>No options are read; the type exists for the null the callers pass.</summary>
    public class RTCOfferOptions { }

    /// <summary>No options are read; the type exists for the null the callers pass.</summary>
    public class RTCAnswerOptions { }

    /// <summary>No ports are bound by the stand-in; the type exists for the null the callers pass.</summary>
    public class PortRange { }

    public class RTCSessionDescriptionInit
    {
        public RTCSdpType type { get; set; }
        public string sdp { get; set; }
    }

    public class RTCIceCandidate
    {
        public RTCIceCandidateType type { get; set; }
        public IPEndPoint DestinationEndPoint { get; set; }
        public string candidate { get; set; }
        public string sdpMid { get; set; }
        public ushort sdpMLineIndex { get; set; }
    }

    /// <summary>One RTP format of an m-line: payload type, rtpmap value ("VP8/90000", "opus/48000/2") and fmtp.</summary>
    public struct SDPAudioVideoMediaFormat
    {
        public int ID { get; }
        public string Rtpmap { get; }
        public string Fmtp { get; }

        public SDPAudioVideoMediaFormat(int id, string rtpmap, string fmtp = null)
        {
            ID = id;
            Rtpmap = rtpmap;
            Fmtp = fmtp;
        }

        /// <summary>Same codec name (any case) and clock rate.</summary>
        public bool Matches(SDPAudioVideoMediaFormat other) =>
            string.Equals(string.Join('/', Rtpmap.Split('/').Take(2)), string.Join('/', other.Rtpmap.Split('/').Take(2)), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A local track: its media kind, the formats it can send or receive, and its direction.</summary>
    public class MediaStreamTrack
    {
        public SDPMediaTypesEnum Kind { get; }
        public List<SDPAudioVideoMediaFormat> Capabilities { get; }
        public MediaStreamStatusEnum StreamStatus { get; }

        public MediaStreamTrack(List<VideoFormat> formats, MediaStreamStatusEnum streamStatus)
            : this(SDPMediaTypesEnum.video, formats.Select(f => new SDPAudioVideoMediaFormat(f.FormatID, $"{f.Codec}/{f.ClockRate}")).ToList(), streamStatus)
        {
        }

        public MediaStreamTrack(SDPMediaTypesEnum kind, List<SDPAudioVideoMediaFormat> formats, MediaStreamStatusEnum streamStatus)
        {
            Kind = kind;
            Capabilities = formats;
            StreamStatus = streamStatus;
        }
    }
}
