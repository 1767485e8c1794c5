/*
 * Drives the Janus videoroom plugin for one handle. Each public method builds a typed request body
 * and wraps it in an envelope with a fresh transaction. It then stamps the envelope with the
 * session and handle ids, serializes it with Json.NET and passes it to the session or to SendSdp.
 * RoomId is shared state, set by CreateRoom or by a caller. The later join, subscribe, leave and
 * destroy requests all read it, so it must be set first. Only CreateRoom waits for a handle id,
 * and only GetParticipants checks for missing ids; the other methods read .Value and throw if
 * either id is still null. Incoming events come back through OnEventMessageHandle and
 * Message_Handler.
 */
using System;
using Sharp.Janus.Client.ResponseRequest;
using Newtonsoft.Json;
using CSharp.WebRTC.Interfaces;
using RestSharp;
using Sharp.Janus.Client.AbstractClasses;

namespace Sharp.Janus.Client.Plugins
{
    public class JanusVideoRoomPlugin : JanusPlugin
    {
        /// <summary>
        /// Room targeted by every later request; it is 0 until CreateRoom or a caller assigns it.
        /// </summary>
        public long RoomId { get; set; }
        /// <summary>
        /// Display name from the most recent JoinAsPublisher call.
        /// </summary>
        public string WhoIAm { get; set; }
        public bool IsPublisher { get; set; }
        public bool IsScreenShare { get; set; }
        public JanusVideoRoomPlugin(JanusClient context, JanusTransport transport, JanusSession session) : base(context, transport, session, "janus.plugin.videoroom")
        {
            
        }

        public void CreateRoom(long roomId)
        {
            while (true)
            {
                if (HandleId.HasValue)
                {
                    break;
                }
            }
            // Stored before the request is built, so later join, leave and destroy calls address
            // the same room.
            this.RoomId = roomId;
            // Create passes isPermanent false and an empty description; VideoRoomMessage also
            // fixes notify_joining true, record true and is_private false.
            VideoRoomMessage roomMsg = VideoRoomMessage.GetVideoRoomCreateMessage(VideoRoomRequestType.CREATE, roomId, false, "");
            var request = VideoRoomRequest.GetVideoRoomRequest("message", roomMsg);
            request.session_id = _session.SessionId.Value;
            request.handle_id = HandleId.Value;
            var json = JsonConvert.SerializeObject(request);
            _session.GetServerResponse(json, HandleId);

        }

        public void GetParticipants(long myRoomId)
        {
            // Returns without sending when the session or the handle is not ready, unlike the
            // other request methods.
            if (!_session.SessionId.HasValue || !HandleId.HasValue) return;
            // Uses myRoomId rather than RoomId, so the participants of any room can be listed.
            VideoRoomMessage roomMsg = VideoRoomMessage.GetVideoRoomCreateMessage(VideoRoomRequestType.PARTICIPANTS, myRoomId,false);
            var request = VideoRoomRequest.GetVideoRoomRequest("message", roomMsg);
            request.session_id =  _session.SessionId.Value;
            request.handle_id = HandleId.Value;
            var json = JsonConvert.SerializeObject(request);
            _session.GetServerResponse(json, HandleId);
        }
        public void UnpublishVideo()
        {
            // Builds an unpublish body with muted false and sends it without a jsep, because no
            // SDP is exchanged.
            MediaPayload payload = MediaPayload.GetMediaPayload( VideoRoomRequestType.UNPUBLISH, false );
            var message = PublishMediaRequestWithOutJsep.GetPublishMediaWithOutJsepRequest("message", payload);
            message.session_id = _session.SessionId.Value;
            message.handle_id = HandleId.Value;
            var serializedMessage = JsonConvert.SerializeObject(message);
            _session.GetServerResponse(serializedMessage, HandleId);
        }
        public void JoinAsPublisher(string userName, long? publisherId, string joinType, bool muted)
        {
            WhoIAm = userName;
            // A null publisherId leaves the id field null; joinType goes into ptype as given.
            JoinRoomMessage joinMessage = JoinRoomMessage.GetJoinRoomMessage(RoomId, userName, publisherId, joinType, muted);
            JoinVideoRoomRequest joinRequest = JoinVideoRoomRequest.GetJoinRoomRequest(joinMessage);
            joinRequest.session_id = _session.SessionId.Value;
            joinRequest.handle_id = HandleId.Value;
            var json = JsonConvert.SerializeObject(joinRequest);
             _session.GetServerResponse(json, HandleId);
        }
        public void JoinAsSubscriber(long feed_id, string displayName, string joinType,JanusStream[] streams)
        {
            // Sends a join into RoomId with ptype set to joinType, listing the wanted streams;
            // displayName goes into display.
            SubscriberJoinMessage joinMessage = SubscriberJoinMessage.GetSubscriberJoinMessage(RoomId, joinType, feed_id, displayName, streams);
            JoinSubscriberRoomRequest joinRequest = JoinSubscriberRoomRequest.GetSubscriberJoinRoomRequest(joinMessage);
            joinRequest.session_id = _session.SessionId.Value;
            joinRequest.handle_id = HandleId.Value;
            var json = JsonConvert.SerializeObject(joinRequest);
            _session.GetServerResponse(json, HandleId);
        }

        public void UnSubscribe(long feed_id, JanusStream[] streams)
        {
            // Asks to drop the given streams of feed_id in RoomId; the request kind is fixed to
            // unsubscribe.
            UnubscribeMessage unsubscribeMessage = UnubscribeMessage.GetUnubscribeMessage(RoomId, feed_id, streams);
            UnSubscribeRequestMessage unsubscribeRequest = UnSubscribeRequestMessage.GetUnSubscribeRequestMessage(unsubscribeMessage);
            unsubscribeRequest.session_id = _session.SessionId.Value;
            unsubscribeRequest.handle_id = HandleId.Value;
            var json = JsonConvert.SerializeObject(unsubscribeRequest);
            _session.GetServerResponse(json, HandleId);
        }

        public void Subscribe(string requestType,JanusStream[] streams)
        {
            // requestType goes straight into the request field, so the caller picks the verb, for
            // example VideoRoomRequestType.SUBSCRIBE.
            SubscribeMessage subscribeMessage = SubscribeMessage.GetSubscribeMessage(RoomId, requestType, streams);
            SubscribeRequest subscribeRequest = SubscribeRequest.GetSubscribeRequest("message",subscribeMessage);
            subscribeRequest.session_id = _session.SessionId.Value;
            subscribeRequest.handle_id = HandleId.Value;
            var json = JsonConvert.SerializeObject(subscribeRequest);
            _session.GetServerResponse(json, HandleId);
        }

        public void Leave(long publisherId)
        {
           // Leaves RoomId. The body reuses the room message shape, so permanent, record and
           // notify_joining are sent as well.
           VideoRoomMessage roomMsg = VideoRoomMessage.GetVideoRoomCreateMessage(VideoRoomRequestType.LEAVE, RoomId, false);
            var request = VideoRoomRequest.GetVideoRoomRequest("message", roomMsg);
            request.session_id =  _session.SessionId.Value ;
            request.handle_id = HandleId.Value;
            var json = JsonConvert.SerializeObject(request);
            _session.GetServerResponse(json, HandleId);
        }

        public void DestroyRoom()
        {
            VideoRoomMessage roomMsg = VideoRoomMessage.GetVideoRoomCreateMessage(VideoRoomRequestType.DESTROY, RoomId, false);
            var request = VideoRoomRequest.GetVideoRoomRequest("message", roomMsg);
            request.session_id = _session.SessionId.Value;
            request.handle_id = HandleId.Value;
            var json = JsonConvert.SerializeObject(request);
            // The only request here that passes an explicit HTTP method to the session:
            // RestSharp's Method.Post.
            _session.GetServerResponse(json, HandleId, Method.Post);
        }

        /// <summary>
        /// Raised once per videoroom event, with the typed message and its raw JSON.
        /// </summary>
        public event EventHandler<VideoRoomEventMessage> Message_Handler;
        
        public override void OnEventMessageHandle(string eventMessage)
        {
            VideoRoomEventMessage msg = JsonConvert.DeserializeObject<VideoRoomEventMessage>(eventMessage);
            // Keeps the original text for fields that VideoRoomEventMessage does not map.
            msg.JanusMessage = eventMessage;
            this.Message_Handler?.Invoke(this, msg);
        }

        public override void SendMedia(WebRtcSdp webRtcSdp)
        {
            VideoMediaPayload message = null;
            Jsep jsep = null;
            // An offer publishes local media; any other type answers a subscription offer with
            // start.
            if(webRtcSdp.MessageType == WebRTCMessageType.Offer)
            {
                // The publish body always asks for video true, audio false and data false, as
                // fixed by VideoMediaPayload.
                message = VideoMediaPayload.GetVideoMediaPayload( VideoRoomRequestType.PUBLISH);
                jsep = Jsep.GetJsep("offer", webRtcSdp.Content);
            }
            else
            {
                message =VideoMediaPayload.GetVideoMediaPayload( VideoRoomRequestType.START);
                jsep = Jsep.GetJsep("answer", webRtcSdp.Content);
            }

            // jsep is never null on this path, so the request always carries the SDP.
            var publishMediaRequest =  PublishVideoMediaRequestWithJsep.GetVideoPublishMediaRequest("message", message, jsep);
            publishMediaRequest.session_id = _session.SessionId.Value;
            publishMediaRequest.handle_id = HandleId.Value;

            var serializedSdp = JsonConvert.SerializeObject(publishMediaRequest);
            this.SendSdp(serializedSdp);
        }

        /// <summary>
        /// Sends configure for mid 0 with the given substream; a null substream stays null in the
        /// body.
        /// </summary>
        public void ConfigureVideo(bool isMute, int? substream )
        {
            VideoConfigureMessage message = VideoConfigureMessage.GetVideoConfigureMessage(VideoRoomRequestType.CONFIGURE, substream, isMute);
            VideoConfigureRequest request = VideoConfigureRequest.GetVideoConfigureRequest("message", message);
            request.session_id =_session.SessionId.Value;
            request.handle_id = HandleId.Value;
            // Unlike the other requests in this class, the configure and mute envelopes carry the
            // client token.
            request.token = this.JanusClient.Token;
            var json = JsonConvert.SerializeObject(request);
            _session.GetServerResponse(json, HandleId);
        }
        public void MuteVideo(bool isMute )
        {
            // The body sets video to isMute and audio to false, both as plain flags under
            // configure.
            VideoMuteMessage message = VideoMuteMessage.GetVideoMuteMessage(VideoRoomRequestType.CONFIGURE, isMute);
            VideoMuteRequest request = VideoMuteRequest.GetVideoMuteRequest("message", message);
            request.session_id =_session.SessionId.Value;
            request.handle_id = HandleId.Value;
            request.token = this.JanusClient.Token;
            var json = JsonConvert.SerializeObject(request);
            _session.GetServerResponse(json, HandleId);
        }

       

     
       
    }

    /// <summary>
    /// String values placed in the request field of videoroom bodies, such as create or join.
    /// </summary>
    public class VideoRoomRequestType
    {
        public const string CREATE = "create";
        public const string JOIN = "join";
        public const string PUBLISH = "publish";
        public const string START = "start";
        public const string DESTROY = "destroy";
        public const string CONFIGURE = "configure";
        public const string PUBLISHER = "publisher";
        public const string UNPUBLISH = "unpublish";
        public const string SUBSCRIBER = "subscriber";
        public const string SUBSCRIBE = "subscribe";
        public const string UNSUBSCRIBE = "unsubscribe";
        /// <summary>
        /// The wire name is listparticipants, not participants.
        /// </summary>
        public const string PARTICIPANTS = "listparticipants";
        public const string LEAVE = "leave";
    }

    /// <summary>
    /// Event type names for videoroom replies, kept apart from the request names; PARTICIPANTS here
    /// is participants, while the request is listparticipants.
    /// </summary>
    public class VideoRoomEventType
    {
        public const string JOINED = "joined";
        public const string CONFIGURED = "configured";
        public const string CREATED = "created";
        public const string PARTICIPANTS = "participants";
        public const string DESTROYED = "destroyed";
        public const string OK = "ok";
        public const string UPDATED = "updated";
    }
}
