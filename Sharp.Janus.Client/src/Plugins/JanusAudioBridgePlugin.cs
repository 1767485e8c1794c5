/*
 * Drives a Janus audio bridge plugin handle. Each public command builds a message body with a
 * static factory and wraps it in a request with a fresh GUID transaction. It stamps the session id
 * from the shared session and this plugin's HandleId, serializes the request with Json.NET and
 * posts it through the session. CreateRoom and Join remember RoomId and WhoIAm, so later Leave,
 * Mute and DestroyRoom address the same room. Incoming event JSON is parsed into
 * AudioBridgeEventMessage and raised on Message_Handler, and SendMedia posts SDP after inserting
 * an audio level extension line.
 */
using CSharp.WebRTC.Interfaces;
using Newtonsoft.Json;
using Sharp.Janus.Client.AbstractClasses;
using Sharp.Janus.Client.ResponseRequest;
using System.Collections.Concurrent;

namespace Sharp.Janus.Client.Plugins
{
    public class JanusAudioBridgePlugin : JanusPlugin
    {
        /// <summary>
        /// Room used by Leave, Mute and DestroyRoom. CreateRoom and Join set it, so until one of
        /// them runs those requests carry the default 0.
        /// </summary>
        public long RoomId { get; set; }
        public string WhoIAm { get; set; }

        /// <summary>
        /// Raised synchronously from OnEventMessageHandle on whichever thread delivers the event;
        /// with no subscribers the parsed message is dropped.
        /// </summary>
        public event EventHandler<AudioBridgeEventMessage> Message_Handler;

        public JanusAudioBridgePlugin(JanusClient context, JanusTransport transport, JanusSession session)
            : base(context, transport, session, JanusPlugins.AUDIO_BRIDGE)
        {

        }


        /// <summary>
        /// Sends a create request for roomId. The factory marks the room as not permanent, recorded
        /// and not private, with an empty description. The response from GetServerResponse is not
        /// inspected.
        /// </summary>
        public void CreateRoom(long roomId)
        {
            // Spins the calling thread until HandleId is assigned elsewhere; there is no timeout
            // or sleep, so if the handle is never set this call never returns.
            while (!this.HandleId.HasValue)
            { }

            // Stored before sending, so RoomId changes even if the server rejects the create.
            this.RoomId = roomId;

            AudioRoomMessage roomMessage = AudioRoomMessage.GetAudioRoomCreateMessage("create", roomId, false, "");

            AudioRoomRequest roomRequest = AudioRoomRequest.GetAudioRoomRequest(MessageType.MESSAGE, roomMessage, null, null);

            // SessionId.Value throws InvalidOperationException if the session has no id yet;
            // unlike HandleId, it is not waited for.
            roomRequest.session_id = _session.SessionId.Value;
            roomRequest.handle_id = this.HandleId.Value;

            var payload = JsonConvert.SerializeObject(roomRequest);

            _session.GetServerResponse(payload, this.HandleId, RestSharp.Method.Post);
        }

        /// <summary>
        /// Joins roomId as publisherId with the given display name and starting mute state, at the
        /// volume and quality fixed by the message factory.
        /// </summary>
        public void Join(string userName, long roomId, long publisherId, bool muted)
        {
            while (!this.HandleId.HasValue)
            { }

            // Both fields are overwritten before the request is sent, so a later Leave or Mute
            // targets this room even if the join fails.
            this.WhoIAm = userName;

            this.RoomId = roomId;

            // The joinType argument never reaches the message: the factory always sends request
            // "join".
            JoinAudioRoomMessage roomMessage = JoinAudioRoomMessage.GetJoinAudioRoomMessage(this.RoomId, userName, publisherId, "join", muted);

            JoinAudioRoomRequest roomRequest = JoinAudioRoomRequest.GetJoinRoomRequest(roomMessage);

            roomRequest.session_id = _session.SessionId.Value;
            roomRequest.handle_id = this.HandleId.Value;
            // Join and SendMedia attach _context.Token; the requests built here with
            // AudioRoomRequest and AudioMuteRequest set no token.
            roomRequest.token = _context.Token;

            var payload = JsonConvert.SerializeObject(roomRequest);

            _session.GetServerResponse(payload, this.HandleId, RestSharp.Method.Post);
        }

        /// <summary>
        /// Asks for the participants of myRoomId, which need not equal RoomId. It does not wait for
        /// HandleId, so calling it before the handle exists throws InvalidOperationException at
        /// HandleId.Value. The returned response is discarded here.
        /// </summary>
        public void GetParticipants(long myRoomId)
        {
            // The create factory is reused for every room request, so the record and permanent
            // flags are sent on listparticipants, leave and destroy too.
            AudioRoomMessage roomMessage = AudioRoomMessage.GetAudioRoomCreateMessage("listparticipants", myRoomId, false, "");

            AudioRoomRequest roomRequest = AudioRoomRequest.GetAudioRoomRequest(MessageType.MESSAGE, roomMessage, null, null);

            roomRequest.session_id = _session.SessionId.Value;
            roomRequest.handle_id = this.HandleId.Value;

            var payload = JsonConvert.SerializeObject(roomRequest);

            _session.GetServerResponse(payload, this.HandleId, RestSharp.Method.Post);
        }

        /// <summary>
        /// Sends leave for the stored RoomId, whatever room CreateRoom or Join last recorded.
        /// </summary>
        public void Leave(long publisherId)
        {
            AudioRoomMessage roomMessage = AudioRoomMessage.GetAudioRoomCreateMessage("leave", this.RoomId, false, "");

            AudioRoomRequest roomRequest = AudioRoomRequest.GetAudioRoomRequest(MessageType.MESSAGE, roomMessage, null, null);

            roomRequest.session_id = _session.SessionId.Value;
            roomRequest.handle_id = this.HandleId.Value;

            var payload = JsonConvert.SerializeObject(roomRequest);

            _session.GetServerResponse(payload, this.HandleId, RestSharp.Method.Post);
        }

        /// <summary>
        /// Sends a configure request that sets the muted flag for this handle's participant in
        /// RoomId.
        /// </summary>
        public void Mute(bool muted)
        {
            AudioMuteMessage audioMute = AudioMuteMessage.GetAudioMuteMessage("configure", this.RoomId, muted);

            AudioMuteRequest audioMuteRequest = AudioMuteRequest.GetAudioMuteRequest(MessageType.MESSAGE, audioMute, null, null);

            audioMuteRequest.session_id = _session.SessionId.Value;
            audioMuteRequest.handle_id = this.HandleId.Value;

            var payload = JsonConvert.SerializeObject(audioMuteRequest);

            _session.GetServerResponse(payload, this.HandleId, RestSharp.Method.Post);
        }

        /// <summary>
        /// Destroys the stored RoomId; RoomId itself keeps its value afterwards.
        /// </summary>
        public void DestroyRoom()
        {
            AudioRoomMessage roomMessage = AudioRoomMessage.GetAudioRoomCreateMessage("destroy", this.RoomId, false, "");

            AudioRoomRequest roomRequest = AudioRoomRequest.GetAudioRoomRequest(MessageType.MESSAGE, roomMessage, null, null);

            roomRequest.session_id = _session.SessionId.Value;
            roomRequest.handle_id = this.HandleId.Value;

            var payload = JsonConvert.SerializeObject(roomRequest);

            _session.GetServerResponse(payload, this.HandleId, RestSharp.Method.Post);
        }

        /// <summary>
        /// Parses raw event JSON and keeps the original text in JanusMessage, so subscribers can
        /// read fields the typed model lacks. Malformed JSON makes DeserializeObject throw to the
        /// caller before any handler runs.
        /// </summary>
        public override void OnEventMessageHandle(string eventMessage)
        {
            var audioBridgeEventMessage = JsonConvert.DeserializeObject<AudioBridgeEventMessage>(eventMessage);

            audioBridgeEventMessage.JanusMessage = eventMessage;

            Message_Handler?.Invoke(this, audioBridgeEventMessage);
        }

        /// <summary>
        /// A null SDP sends configure without a jsep. An offer sends configure with the rewritten
        /// SDP, and an answer sends start with it. For any other MessageType both mediaPayload and
        /// jsep stay null and are passed on as null.
        /// </summary>
        public override void SendMedia(WebRtcSdp webRtcSdp)
        {
            MediaPayload mediaPayload = null;
            Jsep jsep = null;
            if (webRtcSdp == null)
            {
                mediaPayload = MediaPayload.GetMediaPayload("configure", false);

                PublishMediaRequestWithOutJsep publishMediaRequest = PublishMediaRequestWithOutJsep.GetPublishMediaWithOutJsepRequest("message", mediaPayload);

                publishMediaRequest.session_id = _session.SessionId.Value;
                publishMediaRequest.handle_id = this.HandleId.Value;
                publishMediaRequest.token = _context.Token;


                var payload = JsonConvert.SerializeObject(publishMediaRequest);
                SendSdp(payload);
            }
            else
            {
                // Rewritten before the type check, so offers and answers both carry the audio
                // level extension.
                string newContent = AddAudioLevel(webRtcSdp.Content);

                if (webRtcSdp.MessageType == WebRTCMessageType.Offer)
                {
                    mediaPayload = MediaPayload.GetMediaPayload("configure", false);
                    jsep = Jsep.GetJsep("offer", newContent);
                }
                else if (webRtcSdp.MessageType == WebRTCMessageType.Answer)
                {
                    mediaPayload = MediaPayload.GetMediaPayload("start", false);
                    jsep = Jsep.GetJsep("answer", newContent);
                }

                PublishMediaRequestWithJsep publishMediaRequest = PublishMediaRequestWithJsep.GetPublishMediaRequest("message", mediaPayload, jsep);

                publishMediaRequest.session_id = _session.SessionId.Value;
                publishMediaRequest.handle_id = this.HandleId.Value;
                publishMediaRequest.token = _context.Token;

                var payload = JsonConvert.SerializeObject(publishMediaRequest);
                SendSdp(payload);
            }
        }

        /// <summary>
        /// Returns the SDP with the audio level extmap line inserted after each line that trims to
        /// a=mid:0. Lines are split only on CRLF. An SDP using bare LF is a single element here, so
        /// it gets no insertion, and only has its LF turned into CRLF at the end.
        /// </summary>
        private string AddAudioLevel(string sdp)
        {
            string audioLevelExtensionLine = "a=extmap:1 urn:ietf:params:rtp-hdrext:ssrc-audio-level";
            string[] lines = sdp.Split(new string[] { "\r\n" }, StringSplitOptions.None);

            using (StringWriter result = new StringWriter())
            {
                // LF is used while building so the final Replace turns every break into CRLF in
                // one pass; writing CRLF here and then replacing would produce CR CR LF.
                result.NewLine = "\n";

                foreach (string line in lines)
                {
                    // Every split element gets its own break, including the empty one after a
                    // trailing CRLF. Example: "v=0\r\na=mid:0\r\n" splits into v=0, a=mid:0 and an
                    // empty string. It comes back as v=0, a=mid:0 and the extmap line, each ending
                    // in CRLF, followed by one more CRLF.
                    result.WriteLine(line);

                    // Matches every a=mid:0 line, so an SDP that repeats it gets the extmap line
                    // once per occurrence.
                    if (line.Trim() == "a=mid:0")
                    {
                        // Insert the audio level extmap line after the a=mid:0 line
                        result.WriteLine(audioLevelExtensionLine);
                    }
                }

                var resultStr = result.ToString().Replace("\n", "\r\n");
                return resultStr;
            }
        }
    }

    /// <summary>
    /// JSON body of an audiobridge join; property names are the wire field names. codec is left out
    /// of the JSON when null, while pin has no such attribute.
    /// </summary>
    public class JoinAudioRoomMessage
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string codec { get; set; }
        public string request { get; set; }
        public string pin { get; set; }
        public long room { get; set; }
        public long id { get; set; }
        public int volume { get; set; }
        public int quality { get; set; }
        public string display { get; set; }
        public bool muted { get; set; }

        /// <summary>
        /// request is fixed to join and volume and quality are hard-coded; codec and pin stay null.
        /// </summary>
        public static JoinAudioRoomMessage GetJoinAudioRoomMessage(long roomId, string displayName, long publisherId, string joinType, bool muted)
        {
            var message = new JoinAudioRoomMessage()
            {
                request = "join",
                volume = 100,
                quality = 10,
                room = roomId,
                display = displayName,
                id = publisherId,
                muted = muted,
            };
            return message;
        }
    }

    /// <summary>
    /// Join envelope whose inherited session_id, handle_id and token fields are filled in by Join.
    /// </summary>
    public class JoinAudioRoomRequest : JoinRoomRequest
    {
        [JsonProperty("body")]
        public JoinAudioRoomMessage body { get; set; }


        /// <summary>
        /// Each call gets a new GUID transaction; session_id, handle_id and token are left for the
        /// caller to set.
        /// </summary>
        public static JoinAudioRoomRequest GetJoinRoomRequest(JoinAudioRoomMessage roomMsg)
        {
            String transactionId = Guid.NewGuid().ToString();
            var message = new JoinAudioRoomRequest()
            {
                janus = MessageType.MESSAGE,
                transaction = transactionId,
                body = roomMsg
            };

            return message;
        }
    }

    public class AudioBridgeEventType
    {
        public const string LEFT = "left";
        public const string CONFIGURE = "configure";
        public const string MEDIA = "media";
        public const string TALKING = "talking";
        public const string STOPPED_TALKING = "stopped-talking";
    }

    /// <summary>
    /// Typed view of an audiobridge event. Plugin-specific fields sit under plugindata.data, jsep
    /// is present when the server sends SDP, and JanusMessage keeps the raw text set by
    /// OnEventMessageHandle.
    /// </summary>
    public class AudioBridgeEventMessage : JanusBaseResp
    {
        public string type { get; set; }

        public bool receiving { get; set; }

        public long sender { get; set; }

        public string ExceptionMessage { get; set; }

        public AudioBridgePluginData plugindata { get; set; }

        public Jsep jsep { get; set; }
    }

    public class AudioBridgePluginData
    {
        public string plugin { get; set; }
        public AudioBridge data { get; set; }
    }

    /// <summary>
    /// Contents of plugindata.data; which fields are filled depends on the event. unpublished is
    /// nullable, so an absent field stays null rather than 0. leaving is typed object, so Json.NET
    /// accepts whatever JSON value arrives.
    /// </summary>
    public class AudioBridge
    {
        public string audiobridge { get; set; }

        public long room { get; set; }

        public long id { get; set; }

        public long private_id { get; set; }

        public string result { get; set; }

        public string started { get; set; }

        public long? unpublished { get; set; }

        public object leaving { get; set; }

        public string error_code { get; set; }

        public string error { get; set; }
        public JoiningMessage joining { get; set; }
        public Publisher[] publishers { get; set; }

        public Participant[] participants { get; set; }
    }

    public class AudioRoomMessage : RoomMessage
    {
        /// <summary>
        /// One factory for every room-level request. record is always true and is_private always
        /// false; the calls in this class pass isPermanent false and an empty description.
        /// </summary>
        public static AudioRoomMessage GetAudioRoomCreateMessage(string request, long roomId, bool isPermanent, string description = "")
        {
            var message = new AudioRoomMessage()
            {
                request = request,
                room = roomId,
                permanent = isPermanent,
                description = description,
                record = true,
                is_private = false
            };
            return message;
        }
    }

    public class AudioMuteMessage : RoomMessage
    {
        public bool muted { get; set; }

        /// <summary>
        /// Body of the configure request that Mute sends; only request, room and muted are set.
        /// </summary>
        public static AudioMuteMessage GetAudioMuteMessage(string request, long roomId, bool muted)
        {
            var message = new AudioMuteMessage()
            {
                request = request,
                room = roomId,
                muted = muted
            };
            return message;
        }
    }


    public class AudioMuteRequest : JanusRequestWithSession
    {
        [JsonProperty("handle_id")]
        public long handle_id { get; set; }

        [JsonProperty("body")]
        public AudioMuteMessage body { get; set; }

        /// <summary>
        /// New GUID transaction per call; session_id and handle_id must be filled in afterwards, as
        /// Mute does.
        /// </summary>
        public static AudioMuteRequest GetAudioMuteRequest(string janus, AudioMuteMessage payload, string apiSecret = null, string token = null)
        {
            String transactionId = Guid.NewGuid().ToString();
            var message = new AudioMuteRequest()
            {
                janus = janus,
                transaction = transactionId,
                body = payload
            };

            return message;
        }
    }

    /// <summary>
    /// Envelope shared by CreateRoom, GetParticipants, Leave and DestroyRoom. handle_id is declared
    /// here and session_id is inherited.
    /// </summary>
    public class AudioRoomRequest : JanusRequestWithSession
    {
        [JsonProperty("handle_id")]
        public long handle_id { get; set; }

        [JsonProperty("body")]
        public AudioRoomMessage body { get; set; }

        /// <summary>
        /// New GUID transaction per call; the caller sets session_id and handle_id afterwards.
        /// </summary>
        public static AudioRoomRequest GetAudioRoomRequest(string janus, AudioRoomMessage payload, string apiSecret = null, string token = null)
        {
            String transactionId = Guid.NewGuid().ToString();
            var message = new AudioRoomRequest()
            {
                janus = janus,
                transaction = transactionId,
                body = payload
            };

            return message;
        }
    }

    /// <summary>
    /// Event data pairing a publisher id with a talking flag and the raw JSON.
    /// </summary>
    public class AudioBridgeTalkingEventMessage : EventArgs
    {
        public long PublisherId { get; set; }
        public bool IsTalking { get; set; }
        public string JanusMessage { get; set; }
    }

    public class AudioErrorEventMessage : EventArgs
    {
        public string ErrorDeviceName { get; set; }

        public string NewDeviceName { get; set; }
    }

    public class AudioBridgeMutedEventMessage : EventArgs
    {
        public Participant[] participants { get; set; }
        public string JanusMessage { get; set; }
    }
}
