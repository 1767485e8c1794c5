/*
 * Wraps a SIPSorcery RTCPeerConnection behind the IWebRtc interface and turns the library's
 * callbacks into this class's events. CreatePeerConnection must run first: it builds the
 * connection from the translated ICE server list and hooks the state and candidate callbacks, and
 * the offer, answer and remote-description methods all use that connection. A local offer or
 * answer is set on the connection and then handed out through LocalSdpReadytoSend, and each
 * gathered candidate leaves through IceCandidateReadytoSend, so the caller carries both to the
 * remote side. State changes are logged, with connected and closed forwarded as events.
 */
using Alpha.Logging;
using CSharp.WebRTC.Interfaces;
using SIPSorcery.Net;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CSharp.Sorcery.WebRTC
{
    /// <summary>
    /// Holds one peer connection at a time; PlugInId and Description serve only to label its log
    /// lines.
    /// </summary>
    public class SorceryWebRTCHandler : IWebRtc, IDisposable
    {
        /// <summary>
        /// Null until CreatePeerConnection runs; the offer, answer and remote-description methods
        /// read it without a null check, so they need CreatePeerConnection called first.
        /// </summary>
        private RTCPeerConnection _peerConnection;

        public long PlugInId { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Typed as object, so a caller has to cast it to RTCPeerConnection to use the library
        /// connection.
        /// </summary>
        public object PeerConnection => _peerConnection;

        public event EventHandler<WebRtcSdp> LocalSdpReadytoSend;
        public event EventHandler<WebRtcIce> IceCandidateReadytoSend;
        public event EventHandler<EventArgs> OnPeerConnectionConnected;
        public event EventHandler<EventArgs> OnPeerConnectionClose;

        /// <summary>
        /// The constructor keeps the caller's list itself, so entries added to it later still reach
        /// any connection created afterwards.
        /// </summary>
        private List<CSharp.WebRTC.Interfaces.RTCIceServer> _iceServers = null;

        public SorceryWebRTCHandler(List<CSharp.WebRTC.Interfaces.RTCIceServer> iceServers)
        {
            _iceServers = iceServers;
        }

        public void CreatePeerConnection()
        {
            RTCConfiguration config = new RTCConfiguration
            {
                X_DisableExtendedMasterSecretKey = true,
                iceServers = GetIceServers()
            };
            _peerConnection = new RTCPeerConnection(config, 0, null, false);

            // Dispose detaches these same three handlers.
            _peerConnection.onconnectionstatechange += _peerConnection_onconnectionstatechange;
            _peerConnection.onicecandidate += _peerConnection_onicecandidate;
            _peerConnection.oniceconnectionstatechange += _peerConnection_oniceconnectionstatechange;
        }

        public async Task CreateOffer()
        {
            // The offer is set as the local description before the event is raised, so the
            // connection already holds it when the caller sends it.
            var offerSdp = _peerConnection.createOffer(null);
            await _peerConnection.setLocalDescription(new RTCSessionDescriptionInit
            {
                type = RTCSdpType.offer,
                sdp = offerSdp.sdp
            }).ConfigureAwait(false);

            WebRtcSdp args = new WebRtcSdp
            {
                MessageType = WebRTCMessageType.Offer,
                Content = offerSdp.sdp
            };

            // Raised only after setLocalDescription completes; with ConfigureAwait(false) the
            // handlers may run on a thread-pool thread rather than the caller's context.
            FireLocalSdpReadyEvent(args);
        }

        public async Task CreateAnswer()
        {
            // As in standard WebRTC, an answer is built in response to a remote offer, which
            // SetRemoteDescription must have applied first.
            var answerSdp = _peerConnection.createAnswer(null);
            await _peerConnection.setLocalDescription(new RTCSessionDescriptionInit
            {
                type = RTCSdpType.answer,
                sdp = answerSdp.sdp
            }).ConfigureAwait(false);

            WebRtcSdp args = new WebRtcSdp
            {
                MessageType = WebRTCMessageType.Answer,
                Content = answerSdp.sdp
            };
            FireLocalSdpReadyEvent(args);
        }

        private void FireLocalSdpReadyEvent(WebRtcSdp args)
        {
            // With no subscriber the SDP is dropped silently.
            LocalSdpReadytoSend?.Invoke(this, args);
        }

        public void AddIceCandidate(WebRtcIce iceCandidate)
        {
        }

        /// <summary>
        /// Applies the remote SDP and starts the connection only on success; a null jsep or a
        /// failed result is not thrown, so the returned task does not tell the caller which
        /// happened.
        /// </summary>
        public async Task SetRemoteDescription(Jsep jsep)
        {
            if (jsep == null) return;

            // The remote description is applied as the type the jsep names, an offer or an answer.
            var result = _peerConnection.setRemoteDescription(new RTCSessionDescriptionInit { type = jsep.type == VideoCallType.OFFER ? RTCSdpType.offer : RTCSdpType.answer, sdp = jsep.sdp });
            if (result == SetDescriptionResultEnum.OK)
            {
                Log.Information("Starting peer connection.", nameof(SetRemoteDescription));
                await _peerConnection.Start().ConfigureAwait(false);
            }
            else
            {
                // Any result other than OK skips Start and logs the result value.
                Log.Information($"Error setting remote SDP description {result}.", nameof(SetRemoteDescription));
            }
        }

        #region Private Threads

        private void _peerConnection_oniceconnectionstatechange(RTCIceConnectionState newState)
        {
            Log.Information($"Ice State of {Description} {PlugInId} has Changed to: {newState}", nameof(_peerConnection_oniceconnectionstatechange));
        }

        private void _peerConnection_onicecandidate(RTCIceCandidate candidate)
        {
            Log.Information($"Ice type: {candidate.type}, destination address: {candidate.DestinationEndPoint}", nameof(_peerConnection_onicecandidate));

            FireIceEvent(candidate);
        }

        private void FireIceEvent(RTCIceCandidate candidate)
        {
            WebRtcIce ice = new WebRtcIce();
            ice.Content = candidate.candidate;
            // A null sdpMid becomes an empty string, so subscribers never receive null in that
            // field; the line index is copied as is.
            ice.sdpMid = candidate.sdpMid == null ? string.Empty : candidate.sdpMid;
            ice.sdpMLineIndex = candidate.sdpMLineIndex;
            IceCandidateReadytoSend?.Invoke(this, ice);
        }

        /// <summary>
        /// Only connected, failed and closed trigger any action; other states such as connecting or
        /// disconnected are just logged.
        /// </summary>
        private void _peerConnection_onconnectionstatechange(RTCPeerConnectionState state)
        {
            Log.Information($"Peer connection state of {Description} {PlugInId} change to {state}.", nameof(_peerConnection_onconnectionstatechange));

            if (state == RTCPeerConnectionState.connected)
            {
                OnPeerConnectionConnected?.Invoke(this, new EventArgs());
            }
            else if (state == RTCPeerConnectionState.failed)
            {
                // A failed connection is closed here; closing raises the closed state, which
                // tells the listeners once.
                _peerConnection.Close("ice disconnection");
            }
            else if (state == RTCPeerConnectionState.closed)
            {
                FirePeerConnectionCloseEvent();
            }
        }

        private void FirePeerConnectionCloseEvent()
        {
            OnPeerConnectionClose?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Builds a new library list on each call, one entry per configured server with its url,
        /// user name and password copied; an empty list gives a configuration with no ICE servers.
        /// </summary>
        private List<SIPSorcery.Net.RTCIceServer> GetIceServers()
        {
            List<SIPSorcery.Net.RTCIceServer> iceServers = new List<SIPSorcery.Net.RTCIceServer>();
            // Translation from the generic interface to the library specific.
            foreach (var iceServer in _iceServers) 
            {
                SIPSorcery.Net.RTCIceServer rtcIceServer = new SIPSorcery.Net.RTCIceServer();
                rtcIceServer.urls = iceServer.Url;
                rtcIceServer.username = iceServer.UserName;
                rtcIceServer.credential = iceServer.Password;

                iceServers.Add(rtcIceServer);
            }
            return iceServers;
        }
        #endregion

        public void Dispose()
        {
            // Detaches the handlers, then closes the connection, so no close event is raised;
            // Dispose before CreatePeerConnection does nothing.
            if (_peerConnection != null)
            {
                _peerConnection.onconnectionstatechange -= _peerConnection_onconnectionstatechange;
                _peerConnection.onicecandidate -= _peerConnection_onicecandidate;
                _peerConnection.oniceconnectionstatechange -= _peerConnection_oniceconnectionstatechange;
                _peerConnection.Close("disposed");
            }
        }
    }
}
