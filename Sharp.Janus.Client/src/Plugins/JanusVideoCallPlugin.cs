/*
 * Drives the Janus videocall plugin through one session handle. The public methods send register,
 * hangup, peer-list and set requests. SendMedia wraps a local SDP as a call or accept message with
 * its jsep. OnEventMessageHandle turns raw event JSON into EventMessage objects and raises them
 * through Message_Handler. Register waits until the base plugin has a handle id before it sends.
 * SendMedia reads the session and handle ids directly, so it must run only after the handle is
 * attached.
 */
using CSharp.WebRTC.Interfaces;
using Sharp.Janus.Client.Plugins;
using Sharp.Janus.Client.ResponseRequest;
using Newtonsoft.Json;
using System;
using Sharp.Janus.Client.AbstractClasses;
namespace Sharp.Janus.Client.Plugins
{
    public class  JanusVideoCallPlugin : JanusPlugin
    {
        /// <summary>
        /// Raised once per incoming plugin event; handlers get the typed message and the raw JSON
        /// in JanusMessage.
        /// </summary>
        public event EventHandler<EventMessage> Message_Handler;
        public JanusVideoCallPlugin(JanusClient context, JanusTransport transport, JanusSession session) : base(context, transport, session, "janus.plugin.videocall")
        {

        }
        /// <summary>
        /// Holds the calling thread until the base plugin sets HandleId, then sends a register
        /// payload for userName.
        /// </summary>
        public void Register(string userName)
        {
            while (true)
            {
                if (HandleId.HasValue)
                {
                    break;
                }
            }

            SendRegisterMessage(Payload.GetPayload("register", userName));

        }
        public void HangUpCall()
        {
            SendHangUpMessage();
        }
        public void GetPeerList()
        {
            SendPeerListMessage();
        }

        public void SendSetRequest(bool isVideo,bool isAudio)
        {
            SendSetRequestMessage(isVideo, isAudio);   
        }

        public override void OnEventMessageHandle(string eventMessage)
        {
            EventMessage msg = JsonConvert.DeserializeObject<EventMessage>(eventMessage);
            // Keeps the raw event text so subscribers can read fields that EventMessage does not
            // map.
            msg.JanusMessage = eventMessage;
            this.Message_Handler?.Invoke(this, msg);
        }
      

        public override void SendMedia(WebRtcSdp webRtcSdp)
        {
            Payload message = null;
            Jsep jsep = null;
            // An offer starts a call to Callee; any other message type, such as an answer, accepts
            // the call from Caller.
            if (webRtcSdp.MessageType == WebRTCMessageType.Offer)
            {
                message = Payload.GetPayload("call", Callee);
                jsep = Jsep.GetJsep("offer", webRtcSdp.Content);
                Console.WriteLine("01. Sending Offer to " + Callee + ".");
            }
            else
            {
                message = Payload.GetPayload("accept", Caller);
                jsep = Jsep.GetJsep("answer", webRtcSdp.Content);
                Console.WriteLine("04. Sending Answer to " + Caller + ".");
            }

            

           SdpRequest sdpRequest = SdpRequest.GetSdpRequest("message", message, jsep, JanusClient.ApiSecret, JanusClient.Token);
            // Nullable .Value throws InvalidOperationException if the session id or the handle id
            // is not yet set.
            sdpRequest.session_id = _session.SessionId.Value;
            sdpRequest.handle_id = HandleId.Value;

            var serializedSdp = JsonConvert.SerializeObject(sdpRequest);
            SendSdp(serializedSdp);

        }

        private string GetManipulatedSdp(string sdp)
        {
            string[] lines = sdp.Split('\n');
            int i = 0;
            foreach (string stringData in lines)
            {
                if (stringData.Contains("a=candidate:"))
                {
                    lines[i] = "";
                }
                if (stringData.Contains("a=end-of-candidates"))
                {
                    lines[i] = "";
                }
                i++;
            }
            return String.Join('\n', lines);
        }
    }
}
