/*
 * Connects a Janus video room session to WebRTC peer connections, using one publisher plugin
 * handle plus one subscriber handle per remote feed. Janus messages for each ready video room
 * handle arrive at HandleVideoRoomMessage. They are routed first by the top-level janus type, then
 * by the videoroom field, and turn into public events or peer-connection steps. Init must run
 * first and AttachVideoPlugin second; Plugin_Ready then hooks each handle once Janus reports it
 * ready. Handles are looked up in _janusSession.Plugins by handle id, while each plugin's Id holds
 * a feed id, so GetPluginId and GetSubscriberId translate between the two. Derived classes supply
 * the media side: peer-connection creation, capture sources, teardown and disposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sharp.Janus.Client.Plugins;
using Sharp.Janus.Client.AbstractClasses;
using Sharp.Janus.Client.ResponseRequest;
using CSharp.WebRTC.Interfaces;
using Alpha.Logging;
using SIPSorceryMedia.Abstractions;
using System.Threading.Tasks;

namespace Sharp.Janus.Client.Integration
{
    public abstract class JanusVideoRoomPluginIntegration
    {
        #region Properties
        /// <summary>
        /// Keyed by display name, so two participants with the same display name get one entry and
        /// one subscriber plugin; only AddParticipants fills it.
        /// </summary>
        private Dictionary<string, Participant> _participants = new Dictionary<string, Participant>();
        protected List<RTCIceServer> _iceServers;
        protected JanusTransport _web_socket_transport;
        protected JanusClient _janusClient;
        private JanusVideoRoomPlugin _publisher_video_room_plugin = null;
        protected JanusAudioBridgePluginIntegration _audio_Bridge_Plugin_Integration;
        protected JanusSession _janusSession;
        protected IWebRtc _pub_webRTC;
        /// <summary>
        /// Subscriber peer connections keyed by plugin handle id. The derived InitSubPeerConnection
        /// is expected to add the entry that StartSubscriberFeed indexes directly; a missing key
        /// throws, and that exception is reported through Janus_Exception_Occured by the
        /// dispatcher's catch.
        /// </summary>
        protected Dictionary<long, IWebRtc> _subscriber_webRTC = new Dictionary<long, IWebRtc>();
        /// <summary>
        /// Stays 0 until Plugin_Ready sees a ready plugin flagged as publisher, then holds that
        /// plugin's handle id.
        /// </summary>
        protected long _publisher_Handle_Id = 0;
        public long RoomId { get; set; }
        public string MyDisplayNumber { get; set; }
        public bool IsWebRTCUP { get; set; }
        public bool IsMediaReady { get; set; }
        public bool IsCallAccepted { get; set; }
        public string WebCamName { get; set; }
        /// <summary>
        /// Local feed id; it filters the local user out of participant lists, makes the handler
        /// ignore unpublish notices for the local feed, and is sent with join, leave and
        /// unsubscribe requests.
        /// </summary>
        protected long _publisherId;
        #endregion

        #region Events
        public event EventHandler<VideoRoomEventMessage> ROOM_CREATED;
        public event EventHandler<VideoRoomEventMessage> ROOM_JOINED_EVENT;
        public event EventHandler<UpdateParticipantListEventArgs> UPDATE_PARTICIPANT_LIST;
        public event EventHandler<AddSubscriberEventArgs> ADD_SUBSCRIBER;
        public event EventHandler<VideoRoomEventMessage> VIDEO_PUBLISHED_EVENT;
        public event EventHandler<VideoRoomEventMessage> UNPUBLISH_EVENT;
        public event EventHandler<UpdateVideoFrameEventArgs> UPDATE_VIDEO_FRAME;
        public event EventHandler<WebRTCUp> VIDEO_WEB_RTC_UP;
        public event EventHandler<VideoRoomEventMessage> VIDEO_RECIEVING_STATUS;
        public event EventHandler<VideoRoomEventMessage> VIDEO_CALL_HANG_UP;
        public event EventHandler<VideoRoomEventMessage> Janus_Exception_Occured;
        public event EventHandler<JanusError> Janus_Server_Down;
        public event EventHandler<VideoRoomEventMessage> PLUGIN_DETACHED;
        public event EventHandler<NewPublisher> NEW_VIDEO_PUBLISHER;
        public event EventHandler<EventArgs> CAMERA_IN_USE;
        #endregion

        #region Constructor
        /// <summary>
        /// Every other member dereferences the transport, client or session stored here, so this
        /// must run before any Janus action; calling it twice subscribes the server-down handler
        /// twice and raises Janus_Server_Down twice per failure.
        /// </summary>
        public void Init(JanusTransport socket_transport, JanusClient janusClient, JanusSession janusSession)
        {
            _web_socket_transport = socket_transport;
            _web_socket_transport.Janus_Server_Down += _web_socket_transport_Janus_Server_Down;
            _janusClient = janusClient;
            _janusSession = janusSession;
        }
        #endregion

        #region WebSocketEventHandler

        /// <summary>
        /// Re-raises the transport failure with this object as sender.
        /// </summary>
        private void _web_socket_transport_Janus_Server_Down(object sender, JanusError e)
        {
            FireJanusServerDownEvent(e);
        }
        #endregion

        #region Janus Actions
        /// <summary>
        /// RoomId is copied onto the plugin at attach time, so it should be set before this call;
        /// the plugin is not usable for joins until Plugin_Ready marks it ready.
        /// </summary>
        public void AttachVideoPlugin(long caller)
        {
            _publisherId = caller;
            _publisher_video_room_plugin = _janusSession.Attach(new JanusVideoRoomPlugin(_janusClient, _web_socket_transport, _janusSession));
            _publisher_video_room_plugin.Id = _publisherId;
            _publisher_video_room_plugin.RoomId = RoomId;
            _publisher_video_room_plugin.IsPublisher = true;
        }

        // Hooks the video room message handler once a video room plugin is ready
        public void Plugin_Ready(object sender, JanusBaseResponse e)
        {
            if (_janusSession.Plugins[e.data.id] is JanusVideoRoomPlugin)
            {
                JanusVideoRoomPlugin plugin = (JanusVideoRoomPlugin)_janusSession.Plugins[e.data.id];
                // The handler is added each time a ready notice arrives for a handle, so a
                // duplicate notice for the same id makes every later message for it handled twice.
                plugin.Message_Handler += HandleVideoRoomMessage;
                if (plugin.IsPublisher)
                {
                    _publisher_Handle_Id = e.data.id;
                }

                // JoinAsSubscriber returns silently until this flag is set.
                plugin.IsPluginReady = true;
            }
        }

        // Handles an incoming Video Room event and resolve it.
        private async void HandleVideoRoomMessage(object sender, VideoRoomEventMessage e)
        {
            // Handle Special Event of Janus
            if (e.janus == "webrtcup")
            {
                // Top-level Janus messages carry no videoroom plugindata, so they are matched
                // before the switch below dereferences e.plugindata.data.videoroom.
                FireWebRTCUpEvent(e);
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

            // Slow-link notices are dropped without raising any event.
            if (e.janus == "slowlink") return;
                
            if (e.janus == "detached")
            {
                // The detached event fires first, then the derived teardown runs for the handle,
                // and only after it completes is the handle removed from the session, so
                // RemoveSubscriber can still look the plugin up.
                FirePluginDetachedEvent(e);
                await RemoveSubscriber(e.sender);
                RemovePlugin(e.sender);
                return;
            }


            // Any exception thrown while dispatching, such as missing plugindata or a failing
            // peer-connection call, is reported through Janus_Exception_Occured with its message
            // instead of escaping this async void handler.
            try
            {
                string eventType = e.plugindata.data.videoroom;

                switch (eventType)
                {
                    case "created":
                        RoomCreated(e);
                        break;
                    case "participants":
                        Log.Information($"Received Participants List from Janus.", nameof(HandleVideoRoomMessage));

                        FireListParticipantsEvent(e.plugindata.data.participants);
                        break;
                    case "joined":
                        FireRoomJoinedEvent(e);
                        break;
                    case "attached":
                        
                        // The subscriber connection must exist in _subscriber_webRTC before
                        // StartSubscriberFeed looks it up, so InitSubPeerConnection runs first.
                        InitSubPeerConnection(e.sender);
                        await StartSubscriberFeed(e);
                        break;
                    case "detached":
                        Log.Information($"Video Room Detached event has been fired.", nameof(HandleVideoRoomMessage));

                        break;
                    case "destroyed":
                        RoomDestroyed(e);
                        break;
                    case "event":
                        await HandleVideoRoomEvent(e);
                        break;
                    case "updated":

                        break;
                    default:
                        // A null videoroom value also lands here; string concatenation then yields
                        // the prefix alone.
                        e.ExceptionMessage = "This Event Type is not Handled: " + eventType;
                        RaiseJanusException(e);
                        break;

                }

            }
            catch (Exception ex)
            {
                e.ExceptionMessage = ex.Message;
                RaiseJanusException(e);
            }
        }

        // Handles an inner event from the main Video Room event.
        private async Task HandleVideoRoomEvent(VideoRoomEventMessage e )
        {
            // The order of the checks matters: a message carrying configured "ok" is handled only
            // as a configure reply, even if it also lists publishers. Without a jsep, that reply
            // changes nothing.
            if(e.plugindata.data.configured == "ok")
            {
                if(e.jsep is not null)
                {
                    await SetRemoteDescription(e);
                }
            }
            else if (e.plugindata.data.started == "ok")
            {
                return;
            }
            else if(e.plugindata.data.publishers is not null)
            {
                // Each listed publisher only raises NEW_VIDEO_PUBLISHER; creating and joining its
                // subscriber handle is left to the event's handlers.
                foreach (var p in e.plugindata.data.publishers)
                {
                    FireNewPublisher(p.id);
                }
            }
            else if(e.plugindata.data.unpublished is not null) 
            {
                // "ok" means the local feed was unpublished; any other value is treated as a feed
                // id. For example, with _publisherId 1234, the value 1234 returns early. The value
                // 5678 finds the plugin whose Id is 5678 and detaches its handle. Non-numeric text
                // makes Convert throw, which the dispatcher reports.
                if (e.plugindata.data.unpublished.ToString() == "ok")
                {
                    // The derived teardown finishes before UNPUBLISH_EVENT fires, so handlers see
                    // the publisher already unpublished.
                    await Unpublish();
                    FireUnpublishEvent(e);
                }
                else
                {
                    long unpublishedId = Convert.ToInt64(e.plugindata.data.unpublished.ToString());
                    if (_publisherId == unpublishedId) return;
                    long? pluginId = GetPluginId(unpublishedId);
                    if (pluginId.HasValue)
                    {
                        Log.Information($"Detaching Subscriber Id {unpublishedId}, Plugin ID {pluginId}", nameof(HandleVideoRoomEvent));
                        DetachPlugin(pluginId.Value);
                    }
                }
            }
            else if(e.plugindata.data.leaving is not null || e.plugindata.data.joining is not null || e.plugindata.data.substream != null)
            {
                // Type of Events: Leaving, Joining, Substream is coming the Server, but we should ignore them, because
                // they are fired when subscribers want to leave, join, and connect to the other video stream.
                return;
            }
            else
            {
                // Unrecognised inner events are raised without setting ExceptionMessage.
                RaiseJanusException(e);
            }
        }

        /// <summary>
        /// Maps a feed id (plugin Id) to its handle id; the first match wins, and null means no
        /// plugin carries that feed.
        /// </summary>
        private  long? GetPluginId(long pubId)
        {
            foreach (JanusPlugin p in _janusSession.Plugins.Values)
            {
                if (p.Id == pubId)
                    return p.HandleId;
            }
            return null;
        }

        /// <summary>
        /// Reverse of GetPluginId: returns the feed id of the first plugin whose handle id matches,
        /// or null.
        /// </summary>
        private long? GetSubscriberId(long pluginId)
        {
            foreach (JanusPlugin p in _janusSession.Plugins.Values)
            {
                if (p.HandleId == pluginId)
                    return p.Id;
            }
            return null;
        }

        /// <summary>
        /// Like the other Fire helpers, this does nothing when no handler is subscribed.
        /// </summary>
        private void RaiseJanusException(VideoRoomEventMessage e)
        {
            if (Janus_Exception_Occured is not null)
            {
                Janus_Exception_Occured(this, e);
            }
        }

        private void FireJanusServerDownEvent(JanusError e)
        {
            if (Janus_Server_Down is not null)
            {
                Janus_Server_Down(this, e);
            }
        }

        private void FireNewPublisher(long pubId)
        {
            NewPublisher e = new NewPublisher();
            e.PublisherId = pubId;
            if (NEW_VIDEO_PUBLISHER is not null)
                NEW_VIDEO_PUBLISHER(this, e);
        }

        private void FireHangUpEvent(VideoRoomEventMessage e)
        {
            if (VIDEO_CALL_HANG_UP is not null)
                VIDEO_CALL_HANG_UP(this, e);
        }

        private void FireMediaReceivingStatusEvent(VideoRoomEventMessage e)
        {
            // The flag is overwritten by each media message, whichever handle sent it.
            IsMediaReady = e.receiving ? true : false;

            if (VIDEO_RECIEVING_STATUS is not null)
                VIDEO_RECIEVING_STATUS(this, e);
        }

        private void FireWebRTCUpEvent(VideoRoomEventMessage e)
        {
            // A single flag for the whole class; any handle's webrtcup sets it, publisher or
            // subscriber, and nothing here resets it.
            IsWebRTCUP = true;
            WebRTCUp up = new WebRTCUp();
            up.IsUp = true;
            up.PlugId = e.sender;
            if (VIDEO_WEB_RTC_UP is not null)
                VIDEO_WEB_RTC_UP(this, up);
        }

        private void FireListParticipantsEvent(Participant[] participants)
        {
            // For example, participants {1, publisher}, {2, not publisher} and {7, publisher} with
            // _publisherId 7 yield [1]. An empty result raises no event.
            var publisherIds = participants.Where(w => w.publisher == true
                                                    && w.id != _publisherId)
                                        .Select(s => s.id)
                                        .ToList();
            if (publisherIds.Count > 0)
            {
                Log.Information("Participant List event has been fired from participants event.", nameof(FireListParticipantsEvent));

                var e = new UpdateParticipantListEventArgs();
                e.Participants = publisherIds;

                if (UPDATE_PARTICIPANT_LIST is not null)
                    UPDATE_PARTICIPANT_LIST(this, e);
            }
        }

        public void JoinAsSubscriber(long sub_id)
        {
            var subscriberPlugin = GetPlugInBySubscriberId(sub_id);

            // A missing or not-yet-ready plugin makes the call a silent no-op.
            if (subscriberPlugin is null || subscriberPlugin.IsPluginReady == false) return;

            List<JanusStream> streams = new List<JanusStream>() {
                new JanusStream() {feed = sub_id, mid = "0"} // This subscribe from the Publisher's plugin.
            };
            // MyDisplayNumber must already be set, as JoinAsPublisher does, because ToString is
            // called on it; a single stream with mid "0" is requested from feed sub_id.
            subscriberPlugin.JoinAsSubscriber(_publisherId, MyDisplayNumber.ToString(), "subscriber", streams.ToArray());

        }

        public void UnSubscribe(long sub_id, long plugin_id)
        {
            // The plugin is found by feed id; plugin_id plays no part in the lookup.
            var subscriberPlugin = GetPlugInBySubscriberId(sub_id);
            var streams = new List<JanusStream>();
            streams.Add(new JanusStream() { feed = sub_id, mid = "0" });
            subscriberPlugin.UnSubscribe(_publisherId, streams.ToArray());
        }

        /// <summary>
        /// Only video room plugins are matched, by feed Id; the first match is returned, or null
        /// when there is none.
        /// </summary>
        private JanusVideoRoomPlugin GetPlugInBySubscriberId(long sub_id)
        {
            foreach (JanusPlugin p in _janusSession.Plugins.Values)
            {
                if (p is JanusVideoRoomPlugin)
                {
                    if (p.Id == sub_id)
                        return (JanusVideoRoomPlugin)p;
                }
            }

            return null;
        }

        private void RoomCreated(VideoRoomEventMessage e)
        {
            if(ROOM_CREATED is not null)
            {
                ROOM_CREATED(this, e);
            }
        }

        public void AddParticipants(VideoRoomEventMessage e)
        {
            // Repeat calls with the same list attach no new plugins because seen display names are
            // skipped, but every participant other than the local one is still written to the
            // console.
            foreach (Participant p in e.plugindata.data.participants)
            {
                if (p.id != _publisherId)
                {
                    if (!_participants.ContainsKey(p.display))
                    {
                        Participant participant = new Participant() { id = p.id, display = p.display };
                        _participants[p.display] = participant;

                        CreatePlugin4NewParticipant(p.id);
                      
                    }
                    Console.WriteLine(p.display ?? "");
                }
            }
        }

        public void CreatePlugin4NewParticipant(long sub_id)
        {
            // A plugin is attached only when none already carries this feed id; the new handle
            // becomes usable after Plugin_Ready, when JoinAsSubscriber can succeed.
            var selectedPlugin = _janusSession.Plugins.Values.Where(w => w.Id == sub_id)
                                        .FirstOrDefault();

            if(selectedPlugin is null)
            {
                var plugin = _janusSession.Attach(new JanusVideoRoomPlugin(_janusClient, _web_socket_transport, _janusSession));
                plugin.Id = sub_id;
                plugin.IsPublisher = false;
                plugin.RoomId = RoomId;
            }
            
        }

        public async Task SendVideoSourceOffer()
        {
            try
            {
                // Both offer paths depend on the derived InitWebRTC4Pub leaving _pub_webRTC set;
                // if it stays null, no offer is created. Exceptions are logged and not rethrown,
                // so the caller's await completes normally.
                InitWebRTC4Pub();
                CreateVideoSource(); // this is the difference between native webrtc
                if (_pub_webRTC != null)
                    await _pub_webRTC.CreateOffer();
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString(), nameof(SendVideoSourceOffer));
            }
        }

        public async Task SendOffer()
        {
            try
            {
                // Same sequence as SendVideoSourceOffer, except that a camera device is created
                // instead of a video source.
                InitWebRTC4Pub();
                CreateVideoCameraDevice();
                if (_pub_webRTC != null)
                    await _pub_webRTC.CreateOffer();
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString(), nameof(SendOffer));
            }
        }

        protected void _pub_webRTC_IceCandidateReadytoSend(object sender, WebRtcIce e)
        {
            // The candidate text has its "candidate:" prefix stripped before being wrapped in a
            // trickle request addressed to the session and the publisher handle, so
            // AttachVideoPlugin must have run.
            var ice_candidate = Candidate.GetCandidate(e.sdpMid, e.sdpMLineIndex, e.Content.Replace("candidate:", ""));
            var ice_candidate_message = IceCadidateRequest.GetIceCandidateMesage("trickle", ice_candidate, _janusClient.ApiSecret, _janusClient.Token);
            ice_candidate_message.session_id = (long)_janusSession.SessionId;
            ice_candidate_message.handle_id = (long)_publisher_video_room_plugin.HandleId;
            _publisher_video_room_plugin.SendIceCandidate(ice_candidate_message);
        }

        protected void _pub_webRTC_LocalSdpReadytoSend(object sender, WebRtcSdp e)
        {


            Log.Information($"Video Offer -> Type: {e.MessageType} SDP: {Environment.NewLine} {e.Content}", nameof(_pub_webRTC_LocalSdpReadytoSend));
            // The local offer goes out through the publisher plugin. Janus's reply comes back as
            // an "event" with configured "ok", which HandleVideoRoomEvent passes to
            // SetRemoteDescription.
            _publisher_video_room_plugin.SendMedia(e);
        }

        protected void SubscribeAgainIfHandlerExist(long pluginId)
        {
            // Does nothing when the handle is gone; otherwise it asks again for a single stream
            // with mid "0" from the plugin's feed id.
            if (!_janusSession.Plugins.ContainsKey(pluginId)) return;

            JanusPlugin p = _janusSession.Plugins[pluginId];
            if (p is JanusVideoRoomPlugin)
            {
                var streams = new List<JanusStream>();
                streams.Add(new JanusStream() { feed = p.Id, mid = "0" });
                ((JanusVideoRoomPlugin)p).Subscribe("subscribe", streams.ToArray());
            }
        }

        protected void FireUpdateVideoControlEvent(RawImage rawImage, long pluginId, bool isLocal)
        {
            // No frame event is raised when the session has no plugin collection.
            if (_janusSession.Plugins == null) return;

            var e = new UpdateVideoFrameEventArgs();
            // PublisherId and PluginId both receive pluginId.
            e.PublisherId = pluginId;
            e.PluginId = pluginId;
            e.RawImage = rawImage;
            e.IsLocal = isLocal;
            if (UPDATE_VIDEO_FRAME is not null)
                UPDATE_VIDEO_FRAME(this, e);
        }

        protected void FireCameraInUseEvent()
        {
            if (CAMERA_IN_USE is not null)
            {
                CAMERA_IN_USE(this, new EventArgs());
            }
        }

        /// <summary>
        /// Two images are equal when they are the same reference, or when width, height, stride,
        /// pixel format and every buffer byte match; a single null makes them unequal.
        /// </summary>
        private bool AreRawImageEqual(RawImage img1, RawImage img2)
        {
            // First, check if both are the same reference
            if (img1 == img2)
            {
                return true;
            }

            // If one is null but the other isn't
            if (img1 == null || img2 == null)
            {
                return false;
            }

            // Compare the properties that indicate dimensions and format
            if (img1.Width != img2.Width || img1.Height != img2.Height ||
                img1.Stride != img2.Stride || img1.PixelFormat != img2.PixelFormat)
            {
                return false;
            }

            // Compare pixel data
            byte[] data1 = img1.GetBuffer(); ;
            byte[] data2 = img2.GetBuffer(); ;

            if (data1.Length != data2.Length)
            {
                return false;
            }

            for (int i = 0; i < data1.Length; i++)
            {
                if (data1[i] != data2[i])
                {
                    return false;
                }
            }

            return true;
        }
        #endregion

        #region Actions WebRTC

        private async Task StartSubscriberFeed(VideoRoomEventMessage e)
        {
            long pluginId = e.sender;
            Jsep jsep = e.jsep;

            // The remote offer must be applied before CreateAnswer. The resulting answer leaves
            // through _sub_webRTC_LocalSdpReadytoSend, and ADD_SUBSCRIBER fires only after the
            // answer is created.
            await _subscriber_webRTC[pluginId].SetRemoteDescription(jsep);

            await _subscriber_webRTC[pluginId].CreateAnswer();

            FireAddSubscriberVideoEvent(e);




        }

        private void FireAddSubscriberVideoEvent(VideoRoomEventMessage e)
        {
            if (_janusSession.Plugins == null) return;

            var eventArgs = new AddSubscriberEventArgs();
            eventArgs.PluginId = e.sender;
            // SubscriberId is the feed id stored on the plugin behind this handle.
            eventArgs.SubscriberId = _janusSession.Plugins[e.sender].Id;
            if (ADD_SUBSCRIBER is not null)
                ADD_SUBSCRIBER(this, eventArgs);
        }

      

        protected void _sub_webRTC_LocalSdpReadytoSend(object sender, WebRtcSdp e)
        {
            // The sender must be an IWebRtc whose PlugInId is a handle id present in the session,
            // otherwise the cast or lookup throws.
            long pluginId = ((IWebRtc)sender).PlugInId;
            Log.Information($"Subscription Video Offer for {_janusSession.Plugins[pluginId].Id}-> Type: {e.MessageType} SDP: {Environment.NewLine} {e.Content}", nameof(_sub_webRTC_LocalSdpReadytoSend));
            _janusSession.Plugins[pluginId].SendMedia(e);
        }

        protected void _sub_webRTC_IceCandidateReadytoSend(object sender, WebRtcIce e)
        {
            long pluginId = ((IWebRtc)sender).PlugInId;
            // Mirrors the publisher candidate path, but the handle id comes from the sending
            // connection and the token is set explicitly.
            var ice_candidate = Candidate.GetCandidate(e.sdpMid, e.sdpMLineIndex, e.Content.Replace("candidate:", ""));
            var ice_candidate_message = IceCadidateRequest.GetIceCandidateMesage("trickle", ice_candidate, _janusClient.ApiSecret, _janusClient.Token);
            ice_candidate_message.session_id = (long)_janusSession.SessionId;
            ice_candidate_message.handle_id = pluginId;
            ice_candidate_message.token = _janusClient.Token;
            _janusSession.Plugins[pluginId].SendIceCandidate(ice_candidate_message);
        }
        #endregion

        #region Translate / Resonve Incoming Message for Native WebRTC

        private void RoomDestroyed(VideoRoomEventMessage e)
        {
            Console.WriteLine($"Room Id: {e.plugindata.data.room} has been {e.plugindata.data.videoroom}");
        }

        private async Task SetRemoteDescription(VideoRoomEventMessage e)
        {
            // Only the publisher connection is updated here; subscriber offers are applied in
            // StartSubscriberFeed.
            if(_pub_webRTC is not null)
            {
                Log.Information("Video Room Remote Description has been set.", nameof(SetRemoteDescription));
                await _pub_webRTC.SetRemoteDescription(e.jsep);
            }
        }

        private void FireRoomJoinedEvent(VideoRoomEventMessage e)
        {
            if(ROOM_JOINED_EVENT is not null)
            {
                ROOM_JOINED_EVENT(this, e);
            }
        }

        private void FireVideoPublishedEvent(VideoRoomEventMessage e)
        {
            if (VIDEO_PUBLISHED_EVENT is not null)
            {
                VIDEO_PUBLISHED_EVENT(this, e);
            }
        }

        protected void FireUnpublishEvent(VideoRoomEventMessage e)
        {
            if (UNPUBLISH_EVENT is not null)
            {
                UNPUBLISH_EVENT(this, e);
            }
        }

        protected void FirePluginDetachedEvent(VideoRoomEventMessage e)
        {
            if (PLUGIN_DETACHED is not null)
            {
                PLUGIN_DETACHED(this, e);
            }
        }

        #endregion

        #region JanusPluginAction

        public void JoinAsPublisher(long pubId,
                                    string displayName,
                                    long roomId,
                                    bool muted
                                   )
        {
            // AttachVideoPlugin must have created the publisher plugin, because this method writes
            // to it without a null check.
            MyDisplayNumber = displayName;
            RoomId = roomId;
            _publisherId = pubId;
            _publisher_video_room_plugin.RoomId = roomId;
            _publisher_video_room_plugin.IsPublisher = true;
            _publisher_video_room_plugin.JoinAsPublisher(MyDisplayNumber, _publisherId, "publisher", muted);
        }

        public void UnpublishVideo(long pluginId)
        {
            // pluginId only gates the call; the publisher plugin is always the one unpublished.
            if (_janusSession.Plugins.ContainsKey(pluginId))
                _publisher_video_room_plugin.UnpublishVideo();
        }

        public async Task PublishVideo(long pluginId)
        {

            // When the handle is missing, the call only attaches a new publisher plugin and sends
            // no offer.
            if (!_janusSession.Plugins.ContainsKey(pluginId))
                AttachVideoPlugin(_publisherId);
            else
                await SendOffer();
        }
        public abstract Task ShowScreenShare(string monitorName, int width = 1280, int height = 720);

        public abstract void UpdateDecoderFrameRate(long pluginId, bool isScreenShare);

        public void MutePubVideo(bool isMute)
        {
            _publisher_video_room_plugin.MuteVideo(isMute);
        }

        public void ConfigureSubscriberVideo(long pluginId, bool isMute, int substream)
        {
            // Unlike the feed-id lookups above, this one matches by handle id.
            var plugin = _janusSession.Plugins.Values
                     .Where(w => w.HandleId == pluginId)
                     .FirstOrDefault();

            if (plugin is not null && plugin is JanusVideoRoomPlugin)
            {
                ((JanusVideoRoomPlugin)plugin).ConfigureVideo(isMute, substream);
            }
        }

        public void CreateRoom(long roomId)
        {
            RoomId = roomId;
            _publisher_video_room_plugin.CreateRoom(RoomId);

        }

        public void DetachPlugin(long pluginId)
        {
            if (_janusSession.Plugins is null) return;
            // Only a detach request is sent; the plugin stays in the session until Janus's
            // "detached" message reaches HandleVideoRoomMessage, which tears it down and removes
            // it.
            var plugin = _janusSession.Plugins.Values
                           .Where(w =>  w.HandleId == pluginId).FirstOrDefault();

            if (plugin is not null)
            {
                plugin.SendDetachMessage();
                Log.Information($"Plugin Id - {pluginId} has been detached.", nameof(DetachPlugin));
            }

        }

        protected void RemovePlugin(long pluginId)
        {
            if (_janusSession.Plugins is null) return;
            // The key is the handle id.
            _janusSession.Plugins.Remove(pluginId);
            Log.Information($"Plugin Id - {pluginId} has been removed from collection.", nameof(RemovePlugin));


        }

        public void GetParticipants()
        {
            _publisher_video_room_plugin.GetParticipants(RoomId);
        }

        public void Leave()
        {
            _publisher_video_room_plugin.Leave(_publisherId);
        }

        public void DestroyRoom()
        {
            _publisher_video_room_plugin.DestroyRoom();
        }

        #endregion

        #region Initialization of RTC Peer Connection
        /// <summary>
        /// The base class relies on InitWebRTC4Pub leaving _pub_webRTC assigned, and on
        /// InitSubPeerConnection adding the handle's entry to _subscriber_webRTC before an offer is
        /// applied.
        /// </summary>
        protected abstract void InitWebRTC4Pub();
        protected abstract void CreateVideoCameraDevice();
        protected abstract void CreateVideoSource();
        public abstract Task ChangeVideoSource();
        public abstract Task ChangeVideoCameraDevice(string newDeviceName);
        public abstract Task StartVideoSource();
        public abstract void MuteVideo(bool isMute);
        // This is for subscriber
        protected abstract void InitSubPeerConnection(long pluginId);
        protected abstract void SetupRemoteVideoTrack(long pluginId);

        protected abstract void _pub_webRTC_OnPeerConnectionClose(object sender, EventArgs e);
        protected abstract void _pub_webRTC_OnPeerConnectionConnected(object sender, EventArgs e);
        protected abstract void _sub_webRTC_OnPeerConnectionConnected(object sender, EventArgs e);
        protected abstract void _sub_webRTC_OnPeerConnectionClose(object sender, EventArgs e);
        #endregion

        #region Dispose
        /// <summary>
        /// Called for a detached handle before its plugin is removed from the session.
        /// </summary>
        protected abstract Task RemoveSubscriber(long pluginId);

        /// <summary>
        /// Awaited before UNPUBLISH_EVENT fires when Janus confirms the local unpublish.
        /// </summary>
        protected abstract Task Unpublish();

        public abstract Task Dispose();


        #endregion

        #region Utils

        /// <summary>
        /// Returns true whenever Convert.ToInt64 succeeds, including for null, which Convert maps
        /// to 0; any exception yields false.
        /// </summary>
        bool IsLong(object leaving)
        {
            try
            {
                long l = Convert.ToInt64(leaving);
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
