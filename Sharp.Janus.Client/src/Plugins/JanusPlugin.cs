/*
 * Base for plugin handles: holds the client, transport and session passed in, plus the Janus
 * plugin package name chosen by the subclass. Each send helper builds a request object and stamps
 * session_id from the shared session and handle_id from HandleId. It then serializes the request
 * with Json.NET and POSTs it through _session.GetServerResponse, passing HandleId along. HandleId
 * must be assigned before any helper that stamps it runs, or HandleId.Value throws
 * InvalidOperationException. Subclasses override OnEventMessageHandle and SendMedia, both no-ops
 * here.
 */
using CSharp.WebRTC.Interfaces;
using Newtonsoft.Json;
using RestSharp;
using Sharp.Janus.Client.AbstractClasses;
using Sharp.Janus.Client.ResponseRequest;

namespace Sharp.Janus.Client.Plugins
{
    public class JanusPlugin : IDisposable
    {
        protected JanusClient _context;
        protected JanusTransport _transport;
        protected JanusSession _session;

        private string _plugin = string.Empty;
        public string Plugin
        {
            get { return _plugin; }
        }

        public JanusClient JanusClient
        {
            get { return _context; }
        }

        /// <summary>
        /// Nullable until assigned; the audio bridge CreateRoom and Join spin until it has a value.
        /// </summary>
        public long? HandleId { get; set; }

        /// <summary>
        /// Requests built here take their session id from _session.SessionId, not from this
        /// property.
        /// </summary>
        public long? SessionId { get; set; }

        public string TransactionId { get; set; }

        public long Id { get; set; }

        /// <summary>
        /// Peer name used by the hangup and list requests and by the echo test's answer.
        /// </summary>
        public string Caller { get; set; }

        /// <summary>
        /// Peer name used by the echo test's offer.
        /// </summary>
        public string Callee { get; set; }

        public bool IsPluginReady { get; set; }

        public JanusPlugin(JanusClient context, JanusTransport transport, JanusSession session, string plugin)
        {
            _context = context;
            _session = session;
            _transport = transport;
            _plugin = plugin;
        }

        /// <summary>
        /// Posts a message request with the given payload and returns the server response, which
        /// most helpers here discard.
        /// </summary>
        protected JanusBaseResponse SendRegisterMessage(Payload payload)
        {
            CallRequest registerRequest = CallRequest.GetCallRequest(MessageType.MESSAGE, payload, _context.ApiSecret, _context.Token);

            registerRequest.session_id = _session.SessionId.Value;
            registerRequest.handle_id = this.HandleId.Value;

            string jsonRegisterRequest = JsonConvert.SerializeObject(registerRequest);

            var response = _session.GetServerResponse(jsonRegisterRequest, this.HandleId, Method.Post);
            return response;
        }

        /// <summary>
        /// Asks the server to detach this handle, with a fresh GUID transaction and the client's
        /// API secret and token. HandleId is not cleared afterwards.
        /// </summary>
        public void SendDetachMessage()
        {
            String transactionId = Guid.NewGuid().ToString();
            var detachRequest = JanusDetachRequest.GetDetachRequestObject(MessageType.DETACH_PLUGIN, transactionId, _context.ApiSecret, _context.Token);
            detachRequest.session_id = this._session.SessionId.Value;
            detachRequest.handle_id = this.HandleId.Value;

            string jsonDetachRequest = JsonConvert.SerializeObject(detachRequest);
            _session.GetServerResponse(jsonDetachRequest, this.HandleId, Method.Post);

        }

        /// <summary>
        /// Sends hangup naming Caller, with the client's API secret and token.
        /// </summary>
        protected void SendHangUpMessage()
        {
            Payload payload = Payload.GetPayload("hangup", this.Caller);

            CallRequest callRequest = CallRequest.GetCallRequest(MessageType.MESSAGE, payload, _context.ApiSecret, _context.Token);

            callRequest.session_id = _session.SessionId.Value;
            callRequest.handle_id = this.HandleId.Value;

            string jsonHangUpRequest = JsonConvert.SerializeObject(callRequest);

            _session.GetServerResponse(jsonHangUpRequest, this.HandleId, Method.Post);
        }

        /// <summary>
        /// Sends list naming Caller; the response is discarded.
        /// </summary>
        protected void SendPeerListMessage()
        {
            Payload payload = Payload.GetPayload("list", this.Caller);

            CallRequest callRequest = CallRequest.GetCallRequest(MessageType.MESSAGE, payload, _context.ApiSecret, _context.Token);

            callRequest.session_id = _session.SessionId.Value;
            callRequest.handle_id = this.HandleId.Value;

            string jsonListRequest = JsonConvert.SerializeObject(callRequest);

            _session.GetServerResponse(jsonListRequest, this.HandleId, Method.Post);
        }

        protected void SendSetRequestMessage(bool isVideo, bool isAudio)
        {
            SetMessage setMessage = SetMessage.GetSetMessage(MessageType.SET, isAudio, isVideo);

            SetRequest setRequest = SetRequest.GetSetRequest(MessageType.MESSAGE, setMessage, _context.ApiSecret, _context.Token);

            setRequest.session_id = _session.SessionId.Value;
            setRequest.handle_id = this.HandleId.Value;

            string jsonSetRequest = JsonConvert.SerializeObject(setRequest);

            _session.GetServerResponse(jsonSetRequest, this.HandleId, Method.Post);
        }

        /// <summary>
        /// Posts already-serialized JSON unchanged, so callers must stamp session, handle and token
        /// themselves, as the SendMedia overrides do.
        /// </summary>
        protected JanusBaseResponse SendSdp(string data)
        {
            var response = _session.GetServerResponse(data, this.HandleId, Method.Post);
            return response;
        }

        /// <summary>
        /// Posts each candidate in list order, one request per candidate. An empty list sends
        /// nothing, and a null list throws at the foreach.
        /// </summary>
        public void SendIceCandidates(IList<IceCadidateRequest> candidates)
        {
            foreach (var candidate in candidates)
            {
                SendIceCandidate(candidate);
            }

            candidates = new List<IceCadidateRequest>();
        }

        public void SendIceCandidate(IceCadidateRequest candidateRequest)
        {
            string candidateStr = JsonConvert.SerializeObject(candidateRequest);
            _session.GetServerResponse(candidateStr, this.HandleId, Method.Post);
        }

        /// <summary>
        /// Receives raw event JSON; the base version does nothing.
        /// </summary>
        public virtual void OnEventMessageHandle(string eventMessage)
        {
        }

        /// <summary>
        /// The base does nothing, so a plugin that doesn't override this sends no SDP.
        /// </summary>
        public virtual void SendMedia(WebRtcSdp webRtcSdp)
        {

        }

        public void Dispose()
        {
        }


    }

    /// <summary>
    /// Janus plugin package names; a subclass passes one to the base constructor, where Plugin
    /// exposes it.
    /// </summary>
    public class JanusPlugins
    {
        public const string VIDEO_ROOM = "janus.plugin.videoroom";
        public const string AUDIO_BRIDGE = "janus.plugin.audiobridge";
        public const string STREAMING = "janus.plugin.streaming";
        public const string VIDEO_CALL = "janus.plugin.videocall";
        public const string TEXT_ROOM = "janus.plugin.textroom";
        public const string ECHO_TEST = "janus.plugin.echotest";
        public const string SIP = "janus.plugin.sip";

    }
}
