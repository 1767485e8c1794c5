/*
 * Wraps one Janus AudioBridge plugin handle and turns its messages into typed .NET events for a
 * subclass that owns the WebRTC and audio-device work. The transport, client and session come
 * either from the private InitJanus or from the three-argument Init. AttachAudioBridgePlugin must
 * run before Join, Mute, CreateRoom and the other room calls, since they all go through the
 * attached plugin. Once PluginReady sees an audio-bridge handle, HandleAudioRoomMessage receives
 * its messages: it sorts first on the top-level janus field, then on plugindata.data.audiobridge,
 * and raises the matching event. _publisherId and IsRoomleft carry state between those messages.
 */
using Alpha.Logging;
using CSharp.WebRTC.Interfaces;
using Sharp.Janus.Client.AbstractClasses;
using Sharp.Janus.Client.Plugins;
using Sharp.Janus.Client.ResponseRequest;
using Sharp.Janus.Client.Transports;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Sharp.Janus.Client.Integration
{
    public abstract class JanusAudioBridgePluginIntegration
    {
        public event EventHandler<JoinEventArgs> WEB_RTC_UP;
        public event EventHandler<AudioBridgeEventMessage> LEFT_ROOM;
        public event EventHandler<AudioBridgeEventMessage> ROOM_JOINED_EVENT;
        public event EventHandler<AudioBridgeEventMessage> JOIN_SUCCESS_EVENT;
        public event EventHandler<AudioBridgeTalkingEventMessage> TALKING_EVENT;
        public event EventHandler<AudioBridgeMutedEventMessage> AUDIO_MUTED_EVENT;
        public event EventHandler<AudioBridgeEventMessage> RE_JOIN_SUCCESS;
        public event EventHandler<AudioBridgeEventMessage> ROOM_CREATED;
        public event EventHandler<AudioBridgeEventMessage> MEDIA_RECEIVING_STATUS;
        public event EventHandler<AudioBridgeEventMessage> SLOW_LINK;
        public event EventHandler<AudioBridgeEventMessage> HANG_UP;
        public event EventHandler<AudioBridgeEventMessage> JANUS_EXCEPTION_OCCURED;
        public event EventHandler<JanusError> JANUS_SERVER_DOWN;
        public event EventHandler<AudioErrorEventMessage> ON_AUDIO_SOURCE_ERROR;
        public event EventHandler<AudioErrorEventMessage> ON_AUDIO_SINK_ERROR;

        /// <summary>
        /// Set by Join and CreateRoom, copied to the plugin by AttachAudioBridgePlugin, read by
        /// GetParticipants and sent out in the WEB_RTC_UP arguments.
        /// </summary>
        public long RoomId { get; set; }
        public string MyDisplayNumber { get; set; }
        /// <summary>
        /// Set true by WebRTCUp and not reset anywhere in this class.
        /// </summary>
        public bool IsWebRTCUP { get; set; }
        public bool IsMediaReady { get; set; }
        public bool IsCallAccepted { get; set; }
        /// <summary>
        /// Set by the "left" event; the next "ok" event clears it and raises RE_JOIN_SUCCESS.
        /// </summary>
        public bool IsRoomleft { get; set; }

        public string AudioInputName { get; set; }
        public string AudioOutputName { get; set; }
        /// <summary>
        /// Stays 0 until PluginReady has seen an audio-bridge handle.
        /// </summary>
        public long AudioBridgeHandleId { get => _audio_Bridge_Handle_Id; }

        protected List<RTCIceServer> _iceServers;
        protected JanusTransport _web_socket_transport;
        protected JanusClient _janusClient;
        protected JanusAudioBridgePlugin _janus_audio_bridge_plugin;
        protected JanusSession _janusSession;
        protected IWebRtc _webRTC;
        /// <summary>
        /// Set by Join; FireRoomJoinedEvent compares against it to pick out this client's own
        /// "joined" event, and Leave sends it.
        /// </summary>
        protected long _publisherId;
        protected long _audio_Bridge_Handle_Id = 0;
        protected Dictionary<string, Participant> _participants = new Dictionary<string, Participant>();

        /// <summary>
        /// SendOffer calls InitWebRTC and then CreateAudioDevice, in that order, before asking
        /// _webRTC for an offer; Dispose is awaited when the room reports "left".
        /// </summary>
        protected abstract void InitWebRTC();
        protected abstract void _webRTC_OnPeerConnectionClose(object sender, EventArgs e);
        protected abstract void _webRTC_OnPeerConnectionConnected(object sender, EventArgs e);
        protected abstract void CreateAudioDevice();
        public abstract Task ChangeAudioOutputDevice(string newAudioOutput);
        public abstract Task ChangeAudioInputDevice(string newAudioInput);
        protected abstract Task StartAudioVideoDevice();
        public abstract Task Dispose();

        public void Init(string url)
        {

            if (_web_socket_transport != null)
            {
            }
        }

        /// <summary>
        /// A JanusException thrown while the transport, client or session is being built is caught
        /// and raised as JANUS_SERVER_DOWN, with the exception message in the error text.
        /// </summary>
        private void InitJanus(string url)
        {
            try
            {
                _web_socket_transport = new WebSocketJanusTransport(url);
                _web_socket_transport.Janus_Server_Down += _web_socket_transport_Janus_Server_Down;
                _janusClient = new JanusClient(_web_socket_transport, _iceServers);
                _janusSession = _janusClient.CreateSession();
                _janusSession.Plugin_Ready += PluginReady;
                _janusSession.Session_Created += Session_Created;
            }
            catch (JanusException e)
            {
                JanusError error = new JanusError();
                string error_message = $"Janus Server is Down. Error: {Environment.NewLine} {e.Message}";
                error.ErrorMessage = error_message;
                FireJanusServerDownEvent(error);
            }
        }

        /// <summary>
        /// Keep-alives start only once the server has confirmed that the session exists.
        /// </summary>
        private void Session_Created(object sender, JanusBaseResponse e)
        {
            _janusSession.StartKeepAlive();
        }

        private void _web_socket_transport_Janus_Server_Down(object sender, JanusError e)
        {
            FireJanusServerDownEvent(e);
        }

        /// <summary>
        /// Takes objects that are already built and only hooks the server-down event; Plugin_Ready
        /// and Session_Created are not subscribed here, so HandleAudioRoomMessage is wired up only
        /// if PluginReady is invoked by another route.
        /// </summary>
        public void Init(JanusTransport socket_transport, JanusClient janusClient, JanusSession janusSession)
        {
            _web_socket_transport = socket_transport;
            _web_socket_transport.Janus_Server_Down += _web_socket_transport_Janus_Server_Down;
            _janusClient = janusClient;
            _janusSession = janusSession;
        }

        public void AttachAudioBridgePlugin()
        {
            // Needs _janusSession, _janusClient and _web_socket_transport, so one of the Init
            // paths must have run first.
            _janus_audio_bridge_plugin = _janusSession.Attach<JanusAudioBridgePlugin>(new JanusAudioBridgePlugin(_janusClient, _web_socket_transport, _janusSession));
            _janus_audio_bridge_plugin.RoomId = RoomId;
        }

        /// <summary>
        /// The handle id in the response is used to find the plugin; a handle of any other plugin
        /// type is left alone.
        /// </summary>
        public void PluginReady(object sender, JanusBaseResponse e)
        {
            long handleId = e.data.id;
            if (_janusSession.Plugins[handleId] is JanusAudioBridgePlugin)
            {
                JanusAudioBridgePlugin _plugin = _janusSession.Plugins[handleId] as JanusAudioBridgePlugin;
                // From here on, every message for this handle reaches HandleAudioRoomMessage, and
                // the handle id is recorded for AudioBridgeHandleId.
                _plugin.Message_Handler += HandleAudioRoomMessage;
                _plugin.HandleId = handleId;
                _audio_Bridge_Handle_Id = handleId;
            }
        }

        /// <summary>
        /// Transport-level messages are checked first and return early, so plugindata is read only
        /// for the rest. Inside the try, any exception, including a missing plugindata, is reported
        /// through JANUS_EXCEPTION_OCCURED with its message in ExceptionMessage.
        /// </summary>
        private async void HandleAudioRoomMessage(object sender, AudioBridgeEventMessage e)
        {
            //If this is an event to tell us that the Web RTC handshake was successfull
            if (e.janus == "webrtcup")
            {
                WebRTCUp(e);
                return;

            }

            if (e.janus == "media")
            {
                FireMediaReceivingStatusEvent(e);
                return;

            }

            if (e.janus == "hangup")
            {
                FireHangUpEvent(e);
                return;
            }

            if (e.janus == "slowlink")
            {
                FireSlowLinkEvent(e);
                return;
            }

            // A detached handle is reported through the exception event, with ExceptionMessage
            // left as it arrived.
            if (e.janus == "detached")
            {
                RaiseJanusException(e);
                return;
            }

            try
            {
                string eventType = e.plugindata.data.audiobridge;

                switch (eventType)
                {
                    case "created":
                        RoomCreated(e);
                        break;
                    case "joined":
                        FireRoomJoinedEvent(e);
                        break;
                    case "talking":
                        // The id is the participant whose talking state changed; true means
                        // started and false means stopped.
                        FireTalkingEvent(e.plugindata.data.id, true, e.JanusMessage);
                        break;
                    case "stopped-talking":
                        FireTalkingEvent(e.plugindata.data.id, false, e.JanusMessage);
                        break;
                    case "left":
                        // The flag is set before teardown so that the next "ok" event is treated
                        // as a rejoin; Dispose is awaited before LEFT_ROOM, so subscribers see the
                        // subclass teardown already done.
                        IsRoomleft = true;
                        await Dispose();
                        FireLeftRoomEvent(e);
                        break;
                    case "destroyed":
                        RoomDestroyed(e);
                        break;
                    case "event":
                        await HandleAudioBridgeEvent(e);
                        break;
                    // The reply to GetParticipants is ignored here.
                    case "participants":
                        break;
                    default:
                        // ExceptionMessage is filled in, but an unknown type is only logged and
                        // raises no event.
                        e.ExceptionMessage = $"This Event Type is not Handled: {eventType}";
                        Log.Information(e.JanusMessage, nameof(HandleAudioRoomMessage));
                        break;
                }

            }
            catch (Exception ex)
            {
                e.ExceptionMessage = ex.Message;

                RaiseJanusException(e);
            }

        }

        /// <summary>
        /// When the result is "ok", a jsep is the server's answer: it is applied first and then
        /// JOIN_SUCCESS_EVENT is raised. The same message can also raise RE_JOIN_SUCCESS if a
        /// "left" came before it, so after leave then join both events fire. Any other result is
        /// matched in a fixed order; only a participants list raises an event, and anything left
        /// unmatched is logged.
        /// </summary>
        private async Task HandleAudioBridgeEvent(AudioBridgeEventMessage e)
        {
            if (e.plugindata.data.result == "ok")
            {
                if (e.jsep != null)
                {
                    await SetRemoteDescription(e);
                    FireJoinEvent(e);
                }
                if (IsRoomleft)
                {
                    IsRoomleft = false;
                    FireReJoinEvent(e);
                }
            }
            else
            {
                if (e.plugindata.data.started == "ok")
                    return;

                if (e.plugindata.data.publishers != null)
                    return;

                if (e.plugindata.data.participants != null)
                {
                    // A participants array in a non-"ok" event is treated as a mute-state update
                    // and passed on whole.
                    FireAudioMutedEvent(e.plugindata.data.participants, e.JanusMessage);
                    return;

                }

                if (e.plugindata.data.unpublished != null)
                    return;

                if (e.plugindata.data.leaving != null)
                    return;

                if (e.plugindata.data.joining != null)
                    return;

                Log.Information(e.JanusMessage, nameof(HandleAudioBridgeEvent));

            }

        }

        #region "Raise Events"

        /// <summary>
        /// Each raiser copies the delegate into a local before the null check, so an unsubscribe
        /// between the check and the call cannot leave it null.
        /// </summary>
        private void FireJanusServerDownEvent(JanusError e)
        {
            EventHandler<JanusError> handler = JANUS_SERVER_DOWN;
            if (handler != null)
                handler(this, e);
        }

        private void RaiseJanusException(AudioBridgeEventMessage e)
        {
            EventHandler<AudioBridgeEventMessage> handler = JANUS_EXCEPTION_OCCURED;
            if (handler != null)
                handler(this, e);
        }

        private void FireLeftRoomEvent(AudioBridgeEventMessage e)
        {
            EventHandler<AudioBridgeEventMessage> handler = LEFT_ROOM;
            if (handler != null)
                handler(this, e);
        }

        private void FireReJoinEvent(AudioBridgeEventMessage e)
        {
            EventHandler<AudioBridgeEventMessage> handler = RE_JOIN_SUCCESS;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// "joined" also arrives for other participants, so the event is raised only for this
        /// client's own id. For example, after Join(42, ...), a joined id of 7 is ignored and 42
        /// raises it; before any Join, _publisherId is 0.
        /// </summary>
        private void FireRoomJoinedEvent(AudioBridgeEventMessage e)
        {
            long publisher_id = e.plugindata.data.id;
            if (_publisherId == publisher_id)
            {
                EventHandler<AudioBridgeEventMessage> handler = ROOM_JOINED_EVENT;
                if (handler != null)
                    handler(this, e);
            }

        }

        private void FireJoinEvent(AudioBridgeEventMessage e)
        {
            EventHandler<AudioBridgeEventMessage> handler = JOIN_SUCCESS_EVENT;
            if (handler != null)
                handler(this, e);
        }

        public void FireTalkingEvent(long pubId, bool isTalking, string janusMessage)
        {
            AudioBridgeTalkingEventMessage eventMessage = new AudioBridgeTalkingEventMessage()
            {
                PublisherId = pubId,
                IsTalking = isTalking,
                JanusMessage = janusMessage
            };

            EventHandler<AudioBridgeTalkingEventMessage> handler = TALKING_EVENT;
            if (handler != null)
                handler(this, eventMessage);

        }

        private void FireAudioMutedEvent(Participant[] participants, string janusMessage)
        {
            AudioBridgeMutedEventMessage eventMessage = new AudioBridgeMutedEventMessage()
            {
                participants = participants,
                JanusMessage = janusMessage,
            };

            EventHandler<AudioBridgeMutedEventMessage> handler = AUDIO_MUTED_EVENT;
            if (handler != null)
                handler(this, eventMessage);
        }

        private void FireHangUpEvent(AudioBridgeEventMessage e)
        {
            EventHandler<AudioBridgeEventMessage> handler = HANG_UP;
            if (handler != null)
                handler(this, e);
        }

        private void FireSlowLinkEvent(AudioBridgeEventMessage e)
        {
            EventHandler<AudioBridgeEventMessage> handler = SLOW_LINK;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// For subclasses to report a failed audio device together with the device taken in its
        /// place.
        /// </summary>
        protected void FireAudioSourceErrorEvent(string errorDeviceName, string newDeviceName)
        {
            AudioErrorEventMessage eventMessage = new AudioErrorEventMessage();
            eventMessage.ErrorDeviceName = errorDeviceName;
            eventMessage.NewDeviceName = newDeviceName;

            EventHandler<AudioErrorEventMessage> handler = ON_AUDIO_SOURCE_ERROR;
            if (handler != null)
                handler(this, eventMessage);
        }

        protected void FireAudioSinkErrorEvent(string errorDeviceName, string newDeviceName)
        {
            AudioErrorEventMessage eventMessage = new AudioErrorEventMessage();
            eventMessage.ErrorDeviceName = errorDeviceName;
            eventMessage.NewDeviceName = newDeviceName;

            EventHandler<AudioErrorEventMessage> handler = ON_AUDIO_SINK_ERROR;
            if (handler != null)
                handler(this, eventMessage);
        }

        private void FireMediaReceivingStatusEvent(AudioBridgeEventMessage e)
        {
            EventHandler<AudioBridgeEventMessage> handler = MEDIA_RECEIVING_STATUS;
            if (handler != null)
                handler(this, e);
        }
        private void WebRTCUp(AudioBridgeEventMessage e)
        {
            // Set before the arguments are built, so their IsWebRTCUp is true.
            IsWebRTCUP = true;

            JoinEventArgs joinEventArgs = new JoinEventArgs()
            {
                IsWebRTCUp = IsWebRTCUP,
                RoomId = RoomId,
                JanusMessage = e.JanusMessage
            };
            EventHandler<JoinEventArgs> handler = WEB_RTC_UP;
            if (handler != null)
                handler(this, joinEventArgs);
        }

        private void RoomCreated(AudioBridgeEventMessage e)
        {
            EventHandler<AudioBridgeEventMessage> handler = ROOM_CREATED;
            if (handler != null)
                handler(this, e);
        }
        #endregion

        /// <summary>
        /// Any exception from WebRTC setup, device creation or the offer is logged and swallowed,
        /// so the caller gets no error. No offer is made if InitWebRTC left _webRTC null.
        /// </summary>
        public async Task SendOffer()
        {

            try
            {
                InitWebRTC();

                CreateAudioDevice();
                if (_webRTC != null)
                    await _webRTC.CreateOffer();
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString(), nameof(SendOffer));
            }

        }

        /// <summary>
        /// The local SDP is logged and then passed to the plugin to send to Janus.
        /// </summary>
        protected void _webRTC_LocalSdpReadytoSend(object sender, WebRtcSdp e)
        {
            Log.Information($"Audio Offer -> Type: {e.MessageType} SDP: {Environment.NewLine} {e.Content}", nameof(_webRTC_LocalSdpReadytoSend));
            _janus_audio_bridge_plugin.SendMedia(e);
        }

        protected void _webRTC_IceCandidateReadytoSend(object sender, WebRtcIce e)
        {
            // Every "candidate:" prefix is stripped before the Candidate is built; "candidate:1 1
            // udp ..." becomes "1 1 udp ...".
            Candidate candidate = Candidate.GetCandidate(e.sdpMid, e.sdpMLineIndex, e.Content.Replace("candidate:", ""));
            IceCadidateRequest request = IceCadidateRequest.GetIceCandidateMesage("trickle", candidate, _janusClient.ApiSecret, _janusClient.Token);
            // Nullable.Value throws InvalidOperationException if the session id or handle id has
            // not been set yet.
            request.session_id = _janusSession.SessionId.Value;
            request.handle_id = _janus_audio_bridge_plugin.HandleId.Value;
            _janus_audio_bridge_plugin.SendIceCandidate(request);
        }
        private void RoomDestroyed(AudioBridgeEventMessage e)
        {
            // A destroyed room is only written to the console; no event is raised.
            System.Console.WriteLine($"Room Id: {e.plugindata.data.room} has been {e.plugindata.data.audiobridge}");
        }


        /// <summary>
        /// Awaited by HandleAudioBridgeEvent, so JOIN_SUCCESS_EVENT is raised after the remote
        /// description is applied, and a failure reaches JANUS_EXCEPTION_OCCURED instead.
        /// </summary>
        private async Task SetRemoteDescription(AudioBridgeEventMessage e)
        {
            // With no _webRTC, nothing is applied, but the caller still goes on to raise
            // JOIN_SUCCESS_EVENT.
            if (_webRTC != null)
            {
                Log.Information("Audio Bridge Room Remote Description has been set.", nameof(SetRemoteDescription));
                await _webRTC.SetRemoteDescription(e.jsep);

            }

        }


        #region "Public Methods"
        /// <summary>
        /// The values are stored before the request goes out, so _publisherId is ready when the
        /// matching "joined" event arrives; the plugin must already be attached.
        /// </summary>
        public void Join(long pubId, string displayName, long roomId, bool muted)
        {
            MyDisplayNumber = displayName;
            RoomId = roomId;
            _publisherId = pubId;
            _janus_audio_bridge_plugin.Join(MyDisplayNumber, RoomId, _publisherId, muted);
        }

        public void Mute(bool muted)
        {
            _janus_audio_bridge_plugin.Mute(muted);
        }

        public void DestroyRoom()
        {
            _janus_audio_bridge_plugin.DestroyRoom();
        }

        public void Leave()
        {
            // Does nothing if no plugin was attached; success comes back as a "left" event.
            _janus_audio_bridge_plugin?.Leave(_publisherId);
        }

        /// <summary>
        /// The outcome arrives as a "created" event and raises ROOM_CREATED.
        /// </summary>
        public void CreateRoom(long roomId)
        {
            RoomId = roomId;
            _janus_audio_bridge_plugin.CreateRoom(RoomId);
        }

        /// <summary>
        /// Uses the current RoomId, and the "participants" reply is not acted on by
        /// HandleAudioRoomMessage.
        /// </summary>
        public void GetParticipants()
        {
            _janus_audio_bridge_plugin.GetParticipants(RoomId);
        }

        /// <summary>
        /// Returns true when Convert.ToInt64 accepts the value: "12" gives true, "abc" gives false,
        /// and null converts to 0, so it also gives true.
        /// </summary>
        private bool IsLong(object leaving)
        {
            try
            {
                long ret = Convert.ToInt64(leaving);
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        #endregion
    }
}
