/*
 * Contract for one peer connection: remote SDP and ICE candidates go in through methods, while
 * local SDP, local candidates and connect or close notices come out through events.
 */
using System;
using System.Threading.Tasks;

namespace CSharp.WebRTC.Interfaces
{
    public interface IWebRtc : IDisposable
    {
        event EventHandler<WebRtcSdp> LocalSdpReadytoSend;
        event EventHandler<WebRtcIce> IceCandidateReadytoSend;
        event EventHandler<EventArgs> OnPeerConnectionConnected;
        event EventHandler<EventArgs> OnPeerConnectionClose;
        
        long PlugInId { get; set; }
        string Description { get; set; }
        object PeerConnection { get; }
        void CreatePeerConnection();
        Task CreateOffer();
        Task SetRemoteDescription(Jsep jsep);
        Task CreateAnswer();
        void AddIceCandidate(WebRtcIce iceCandidate);
    }
}
