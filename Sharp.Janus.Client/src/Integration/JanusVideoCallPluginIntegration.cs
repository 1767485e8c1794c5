/*
 * Drives one Janus VideoCall plugin for a subclass that supplies WebRTC and the capture devices.
 * Init builds the transport, client and session, waits for the session id, starts keep-alive,
 * attaches the plugin and subscribes one message handler. The handler sorts first on the top-level
 * janus field and then on plugindata.data.result, either rebuilding the participant map from a
 * peer list or acting on call events. An outgoing Call and an incoming call both run InitWebRTC
 * and then create the audio and video capture devices before starting them; the incoming path
 * applies the caller's offer before the devices start. Dispose tears down the WebRTC connection,
 * the session and the transport.
 */
using CSharp.WebRTC.Interfaces;
using Sharp.Janus.Client.AbstractClasses;
using Sharp.Janus.Client.Plugins;
using Sharp.Janus.Client.ResponseRequest;
using Sharp.Janus.Client.Transports;
using System;
using System.Collections.Generic;

namespace Sharp.Janus.Client.Integration
{
    public abstract class JanusVideoCallPluginIntegration : IDisposable
    {
        public event EventHandler<UpdateParticipantListEventArgs> Update_Participant_List;
        public event EventHandler<UpdateVideoFrameEventArgs> Update_Video_Frame;

        /// <summary>
        /// Set by WebRTCUp and never reset in this class.
        /// </summary>
        public bool IsWebRTCUP { get; set; }
        public string Caller { get; set; }
        /// <summary>
        /// Set by Call and only used in the "calling" console line.
        /// </summary>
        public string Callee { get; set; }

        public string WebCamName { get; set; }
        public string AudioInputName { get; set; }
        public string AudioOutputName { get; set; }

        protected List<RTCIceServer> _iceServers;
        protected JanusClient _janusClient;
        /// <summary>
        /// Created by Init and disposed last in Dispose.
        /// </summary>
        private JanusTransport _webSocketTransport;
        protected JanusVideoCallPlugin _janus_video_call_plugin;
        protected JanusSession _janusSession;
        protected IWebRtc _webRTC;
        protected long _video_call_Handle_Id = 0;
        /// <summary>
        /// Keyed by display name and rebuilt from scratch on every peer list.
        /// </summary>
        protected Dictionary<string, Participant> _participants = new Dictionary<string, Participant>();

        protected abstract void InitWebRTC();
        protected abstract void _webRTC_OnPeerConnectionClose(object sender, EventArgs e);
        protected abstract void CreateAudioCaptureDevice();
        protected abstract void CreateVideoCaptureDevice();
        protected abstract void StartAudioVideoDevice();

        /// <summary>
        /// Must run before Register, Call, HangUp or GetPeerList, which all go through the plugin
        /// attached here.
        /// </summary>
        public void Init(string url)
        {
            InitJanus(url);
        }

        /// <summary>
        /// Unlike the audio class, the plugin is attached here, as soon as the session is created. A
        /// JanusException is written to the console and thrown on to the caller.
        /// </summary>
        private void InitJanus(string url)
        {
            _webSocketTransport = new WebSocketJanusTransport(url);
            _janusClient = new JanusClient(_webSocketTransport, _iceServers);

            try
            {
                _janusSession = _janusClient.CreateSession();
                // The session id comes back over the socket, and attaching needs it; when the
                // server is down the session is marked so, and Attach returns without attaching.
                SpinWait.SpinUntil(() => !_janusSession.IsServerUp || _janusSession.SessionId.HasValue);
                _janusSession.StartKeepAlive();
                _janus_video_call_plugin = _janusSession.Attach<JanusVideoCallPlugin>(new JanusVideoCallPlugin(_janusClient, _webSocketTransport, _janusSession));

                _janus_video_call_plugin.Message_Handler += _janus_video_call_plagin_Message_Handler;
            }
            catch (JanusException e)
            {
                Console.WriteLine($"Error Occured: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// A top-level "hangup" is ignored, while a "hangup" inside the plugin result ends the
        /// call. Messages without a result are dropped, and a result carrying a list is read as the
        /// peer list before the event name is looked at.
        /// </summary>
        private void _janus_video_call_plagin_Message_Handler(object sender, EventMessage e)
        {
            if (e.janus == "webrtcup")
            {
                WebRTCUp(e);
                return;
            }

            if (e.janus == "hangup")
                return;

            if (e.plugindata.data.result == null)
                return;

            if (e.plugindata.data.result.list != null)
            {
                AddParticipants(e);
                return;
            }

            string result = e.plugindata.data.result.@event;
            switch (result)
            {
                case "registered":
                    Console.WriteLine($"I am {result} at {DateTime.Now.ToLongTimeString()}");
                    break;
                case "calling":
                    Console.WriteLine($"I am {result} to {Callee}: {DateTime.Now.ToLongTimeString()}");
                    break;
                case "incomingcall":
                    // The jsep here is the caller's offer.
                    IncomingCall(e.jsep);
                    break;
                case "accepted":
                    CallAccepted(e);
                    break;
                case "hangup":
                    // Releases the local WebRTC connection.
                    EndCall();
                    Console.WriteLine(e.JanusMessage);
                    break;
                case "set":
                    return;
                default:
                    Console.WriteLine($"Unknown Event: {result}");
                    break;
            }


        }

        #region Janus Call Event Handlers 
        private void WebRTCUp(EventMessage e)
        {
            Console.WriteLine($"Video Call {e.sender} {e.janus}");
            IsWebRTCUP = true;
        }

        /// <summary>
        /// The peer list replaces the participants, keyed by display; the raised args carry no list,
        /// since they hold ids only.
        /// </summary>
        private void AddParticipants(EventMessage e)
        {
            // Clearing first drops peers missing from the new list; duplicate names end up as one
            // entry, so ["1001","1002","1001"] leaves two.
            _participants.Clear();
            foreach (string display_number in e.plugindata.data.result.list)
            {
                Participant participant = new Participant()
                {
                    display = display_number
                };
                _participants[display_number] = participant;
            }

            FireUpdateParticipantListEvent();
        }

        private void FireUpdateParticipantListEvent()
        {
            UpdateParticipantListEventArgs args = new UpdateParticipantListEventArgs();
            EventHandler<UpdateParticipantListEventArgs> handler = Update_Participant_List;
            if (handler != null)
                handler(this, args);
        }

        #endregion
        #region Make Call Methods
        public void Register(string caller)
        {
            Caller = caller;
            _janus_video_call_plugin.Register(Caller);
        }

        /// <summary>
        /// WebRTC is initialised and both capture devices are created before the plugin gets the
        /// callee and the devices start.
        /// </summary>
        public void Call(string callee)
        {
            Callee = callee;
            InitWebRTC();
            CreateAudioCaptureDevice();
            CreateVideoCaptureDevice();

            _janus_video_call_plugin.Callee = callee;
            StartAudioVideoDevice();

        }

        /// <summary>
        /// Local SDP goes straight to the plugin to be sent to Janus.
        /// </summary>
        protected void _webRTC_LocalSdpReadytoSend(object sender, WebRtcSdp e)
        {
            _janus_video_call_plugin.SendMedia(e);
        }



        public async void IncomingCall(Jsep jsep)
        {
            Console.WriteLine($"o2. {"incomingcall"} at {DateTime.Now.ToLongTimeString()}:");

            InitWebRTC();

            CreateAudioCaptureDevice();
            CreateVideoCaptureDevice();

            // The remote offer is in place before StartAudioVideoDevice runs.
            await _webRTC.SetRemoteDescription(jsep);

            StartAudioVideoDevice();

        }

        private void CallAccepted(EventMessage e)
        {
            Console.WriteLine($"05. {"accepted"} at {DateTime.Now.ToLongTimeString()}:");
            // Only a jsep, when present, is applied as the callee's answer.
            if (e.jsep != null)
            {
                _webRTC.SetRemoteDescription(e.jsep);
            }
        }

        public void EndCall()
        {
            // Does nothing to WebRTC if no call was ever set up.
            _webRTC?.Dispose();
            Console.WriteLine("Call Ended.");
        }

        public void HangUp()
        {
            _janus_video_call_plugin.HangUpCall();
        }

        public void GetPeerList()
        {
            _janus_video_call_plugin.GetPeerList();
        }

        protected void FireUpdateVideoControlEvent(SIPSorceryMedia.Abstractions.RawImage new_image, long pluginId, bool isLocal)
        {
            // The frame event is raised only on Windows; on other platforms the frame is dropped.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                using System.Drawing.Bitmap bmpImage = new System.Drawing.Bitmap(new_image.Width, new_image.Height, new_image.Stride, System.Drawing.Imaging.PixelFormat.Format24bppRgb, new_image.Sample);

                UpdateVideoFrameEventArgs args = new UpdateVideoFrameEventArgs();
                args.PluginId = pluginId;
                args.RawImage = new_image;
                args.IsLocal = isLocal;

                EventHandler<UpdateVideoFrameEventArgs> handler = Update_Video_Frame;
                if (handler != null)
                    handler(this, args);
            }
        }
        #endregion
        #region Dispose Resources
        /// <summary>
        /// EndCall disposes _webRTC, if a call was ever set up; the session and then the transport
        /// made by Init follow.
        /// </summary>
        public void Dispose()
        {
            EndCall();
            _janusSession.Dispose();
            _webSocketTransport.Dispose();
        }
        #endregion
    }
}
