/*
 * Drives the Janus SIP plugin over an attached handle: Register, Call and SendMedia build request
 * objects, serialize them with Json.NET and post them through the session, while incoming event
 * JSON becomes a SipPluginEventMessage raised on Message_Handler. Every sender reads
 * SessionId.Value and HandleId.Value, so the session and handle must exist first; nothing here
 * waits for the attach. Call sends the offer for an outgoing call and SendMedia sends the answer
 * for an incoming one, both through SendSdp.
 */
using CSharp.WebRTC.Interfaces;
using Newtonsoft.Json;
using Sharp.Janus.Client.AbstractClasses;
using Sharp.Janus.Client.ResponseRequest;

namespace Sharp.Janus.Client.Plugins
{
    public class JanusSIPPlugin : JanusPlugin
    {
        /// <summary>
        /// Raised on whatever thread calls OnEventMessageHandle, after the event has been merged
        /// and the raw JSON attached.
        /// </summary>
        public event EventHandler<SipPluginEventMessage> Message_Handler;

        public JanusSIPPlugin(JanusClient context, JanusTransport transport, JanusSession session)
            : base(context, transport, session, JanusPlugins.SIP)
        {
        }


        /// <summary>
        /// send_register is always true, so the server is asked to send a REGISTER right away.
        /// </summary>
        public void Register(string sipUri, string secret)
        {
            var registerBody = SipPluginRegisterBody.GetBody(sipUri, secret);
            var request = SipPluginRegisterRequest.GetRequestMessage(MessageType.MESSAGE, registerBody);

            request.session_id = this._session.SessionId.Value;
            request.handle_id = this.HandleId.Value;

            string json = JsonConvert.SerializeObject(request);

            // The returned response is discarded, so Register gives the caller no result.
            _session.GetServerResponse(json, this.HandleId, RestSharp.Method.Post);
        }

        /// <summary>
        /// Outgoing calls always send an offer, whatever MessageType webRtcSdp carries.
        /// </summary>
        public void Call(string callId, string uri, WebRtcSdp webRtcSdp)
        {
            // webRtcSdp must not be null: its Content is read before any request is built.
            var jsep = Jsep.GetJsep("offer", webRtcSdp.Content);

            var body = SipPluginCallBody.GetBody("call", callId, uri);

            // The literal "message" is the same value as MessageType.MESSAGE.
            var request = SipPluginCallRequest.GetRequestMessage("message", jsep, body);
            request.session_id = this._session.SessionId.Value;
            request.handle_id = this.HandleId.Value;

            string json = JsonConvert.SerializeObject(request);

            SendSdp(json);
        }

        public override void OnEventMessageHandle(string eventMessage)
        {

            // Top-level fields such as sender are filled first, then plugindata.data is merged
            // over them. For
            // {"sender":5,"plugindata":{"data":{"sip":"event","result":{"event":"registered"}}}},
            // sender becomes 5, sip becomes "event" and result.@event becomes "registered".
            var sipPluginEventMessage = JsonConvert.DeserializeObject<SipPluginEventMessage>(eventMessage);
            // Janus sends "sip" and "result" under plugindata.data.
            var data = Newtonsoft.Json.Linq.JObject.Parse(eventMessage)["plugindata"]?["data"];
            // If plugindata or data is missing, sip and result keep only what the first pass set;
            // a key in data that matches a top-level field overwrites it.
            if (data != null) JsonConvert.PopulateObject(data.ToString(), sipPluginEventMessage);

            // The raw JSON is kept so handlers can read fields the typed model does not map.
            sipPluginEventMessage.JanusMessage = eventMessage;

            Message_Handler?.Invoke(this, sipPluginEventMessage);
        }

        /// <summary>
        /// Any SDP given here is sent as an answer with "accept" and empty call id and uri, so this
        /// is only for answering an incoming call.
        /// </summary>
        public override void SendMedia(WebRtcSdp webRtcSdp)
        {
            // There is no null branch here, unlike the audio bridge, so a null SDP throws.
            var jsep = Jsep.GetJsep("answer", webRtcSdp.Content);

            // Empty strings are still serialized as "" rather than omitted.
            var body = SipPluginCallBody.GetBody("accept", string.Empty, string.Empty);

            var request = SipPluginCallRequest.GetRequestMessage("message", jsep, body);
            request.session_id = this._session.SessionId.Value;
            request.handle_id = this.HandleId.Value;

            string json = JsonConvert.SerializeObject(request);

            SendSdp(json);
        }
    }

    /// <summary>
    /// Filled from two places: the top-level event JSON and the plugin's data object.
    /// </summary>
    public class SipPluginEventMessage : JanusBaseResp
    {
        public string sip { get; set; }

        public long sender { get; set; }

        /// <summary>
        /// The event fields live under "result", with "event" escaped because it is a C# keyword.
        /// </summary>
        public SipEventBody result { get; set; }

        public Jsep jsep { get; set; }
    }

    public class SipEventBody
    {
        public string @event { get; set; }

        public string username { get; set; }

        public bool register_sent { get; set; }

        /// <summary>
        /// Nullable so an absent master_id stays null instead of reading as 0; register_sent reads
        /// false when absent.
        /// </summary>
        public long? master_id { get; set; }
    }

    public class SipPluginRegisterRequest : JanusRequestWithSession
    {
        public long handle_id { get; set; }

        public SipPluginRegisterBody body { get; set; }

        public static SipPluginRegisterRequest GetRequestMessage(string janus, SipPluginRegisterBody body)
        {
            // A new GUID per request gives each request its own transaction value.
            String transactionId = Guid.NewGuid().ToString();
            var message = new SipPluginRegisterRequest()
            {
                janus = janus,
                transaction = transactionId,
                body = body
            };

            return message;
        }
    }

    public class SipPluginRegisterBody
    {
        public string request { get; set; }

        public bool send_register { get; set; }

        public string username { get; set; }

        public string secret { get; set; }

        public static SipPluginRegisterBody GetBody(string username, string secret)
        {
            var body = new SipPluginRegisterBody()
            {
                request = "register",
                send_register = true,
                username = username,
                secret = secret
            };

            return body;
        }
    }

    public class SipPluginCallRequest : JanusRequestWithSession
    {
        public long handle_id { get; set; }
        /// <summary>
        /// Both senders always supply a jsep; a null one would be written as null since no ignore
        /// setting is applied here.
        /// </summary>
        public Jsep jsep { get; set; }

        public SipPluginCallBody body { get; set; }

        public static SipPluginCallRequest GetRequestMessage(string janus, Jsep jsep, SipPluginCallBody body)
        {
            String transactionId = Guid.NewGuid().ToString();
            var message = new SipPluginCallRequest()
            {
                janus = janus,
                transaction = transactionId,
                jsep = jsep,
                body = body
            };

            return message;

        }
    }

    public class SipPluginCallBody
    {
        public string request { get; set; }
        public string call_id { get; set; }
        public string uri { get; set; }

        /// <summary>
        /// The message argument becomes the body's request field, such as "call" or "accept".
        /// </summary>
        public static SipPluginCallBody GetBody(string message, string callId, string uri)
        {
            var body = new SipPluginCallBody()
            {
                request = message,
                call_id = callId,
                uri = uri,
            };

            return body;
        }
    }
}
