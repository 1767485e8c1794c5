/*
 * Drives a Janus echo test plugin handle. Incoming event JSON is printed to the console, parsed
 * into EchoTestEventMessage with the raw text attached, and raised on Message_Handler. SendMedia
 * posts a local offer as a call to Callee, or anything else as an answer accepted for Caller,
 * through the base class's SendSdp.
 */
using CSharp.WebRTC.Interfaces;
using Newtonsoft.Json;
using Sharp.Janus.Client.AbstractClasses;
using Sharp.Janus.Client.ResponseRequest;

namespace Sharp.Janus.Client.Plugins
{
    public class JanusEchoTestPlugin : JanusPlugin
    {
        /// <summary>
        /// Raised synchronously from OnEventMessageHandle; with no subscribers the parsed event is
        /// dropped.
        /// </summary>
        public event EventHandler<EchoTestEventMessage> Message_Handler;

        public JanusEchoTestPlugin(JanusClient context, JanusTransport transport, JanusSession session)
            : base(context, transport, session, JanusPlugins.ECHO_TEST)
        {
        }

        public override void OnEventMessageHandle(string eventMessage)
        {
            // Every raw event is echoed to standard output before parsing, even when parsing then
            // throws.
            Console.WriteLine(eventMessage);

            var echoTestEventMessage = JsonConvert.DeserializeObject<EchoTestEventMessage>(eventMessage);

            echoTestEventMessage.JanusMessage = eventMessage;

            Message_Handler?.Invoke(this, echoTestEventMessage);
        }

        /// <summary>
        /// Any MessageType other than Offer, not only Answer, takes the accept branch with an
        /// answer jsep. A null webRtcSdp throws NullReferenceException at the first check. The SDP
        /// is sent as is, without the audio level rewrite.
        /// </summary>
        public override void SendMedia(WebRtcSdp webRtcSdp)
        {
            Payload payload = null;
            Jsep jsep = null;
            if (webRtcSdp.MessageType == WebRTCMessageType.Offer)
            {
                payload = Payload.GetPayload("call", this.Callee);
                jsep = Jsep.GetJsep("offer", webRtcSdp.Content);
            }
            else
            {
                payload = Payload.GetPayload("accept", this.Caller);
                jsep = Jsep.GetJsep("answer", webRtcSdp.Content);
                Console.WriteLine("04. Sending Answer to " + this.Caller + ".");
            }
            // Both the client's API secret and token are passed to the factory here.
            SdpRequest sdpRequest = SdpRequest.GetSdpRequest(MessageType.MESSAGE, payload, jsep, this.JanusClient.ApiSecret, this.JanusClient.Token);

            sdpRequest.session_id = _session.SessionId.Value;
            sdpRequest.handle_id = this.HandleId.Value;

            var strPayload = JsonConvert.SerializeObject(sdpRequest);
            SendSdp(strPayload);
        }
    }

    public class EchoTestRequestMessage
    {
        public string janus { get; set; }
        public bool audio { get; set; }
        public bool video { get; set; }
        public string transaction { get; set; }
        public long session_id { get; set; }
        public long handle_id { get; set; }
        public Payload body { get; set; }
        public Jsep jsep { get; set; }

        /// <summary>
        /// Sets janus, a fresh GUID transaction, audio and video both true and the given jsep.
        /// session_id, handle_id and body keep their defaults of 0, 0 and null until set.
        /// </summary>
        public static EchoTestRequestMessage GetEchoTestRequestMessage(Jsep jsep)
        {
            String transactionId = Guid.NewGuid().ToString();
            var message = new EchoTestRequestMessage()
            {
                transaction = transactionId,
                janus = MessageType.MESSAGE,
                audio = true,
                video = true,
                jsep = jsep

            };

            return message;
        }
    }

    public class EchoTestEventType
    {
        public const string DONE = "done";
        public const string OK = "ok";
    }

    /// <summary>
    /// Parsed echo test event; JanusMessage keeps the raw text set by OnEventMessageHandle.
    /// </summary>
    public class EchoTestEventMessage : JanusBaseResp
    {
        public long sender { get; set; }
        public EchoTestPluginData plugindata { get; set; }
        public Jsep jsep { get; set; }
    }

    public class EchoTestPluginData
    {
        public string plugin { get; set; }
        public EchoTestData data { get; set; }
    }

    public class EchoTestData
    {
        public string echotest { get; set; }
        public string result { get; set; }
    }
}
