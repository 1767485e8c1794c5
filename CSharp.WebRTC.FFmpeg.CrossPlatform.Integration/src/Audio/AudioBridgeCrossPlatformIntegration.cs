using SIPSorcery.Net;
using SIPSorceryMedia.SDL2;

using CSharp.Sorcery.WebRTC;

using Sharp.Janus.Client.Integration;
using Alpha.Logging;
namespace CSharp.Janus.Audio.CrossPlatform.Integration;

    /// <summary>
    /// The Janus audio bridge client: one peer connection through SorceryWebRTCHandler with an audio
    /// track, the microphone named by AudioInputName and the speaker named by AudioOutputName opened
    /// through SDL2 once the peer connection is up.
    /// </summary>
    public class AudioBridgeCrossPlatformIntegration : JanusAudioBridgePluginIntegration
    {
        private RTCPeerConnection _peerConnection;

        private SDL2AudioSource _audioSource;
        private SDL2AudioEndPoint _audioSink;

        bool isDevicesStarted = false;
        bool isDisposing = false;

        /// <summary>
        /// Constructor of main class.
        /// </summary>
        /// <param name="iceServers">STUN and TURN severs credentials for WebRTC.</param>
        public AudioBridgeCrossPlatformIntegration(List<CSharp.WebRTC.Interfaces.RTCIceServer> iceServers)
        {
            _iceServers = iceServers;
        }

        /// <summary>
        /// Initialize the WebRTC objects of the audio bridge peer.
        /// </summary>
        protected override void InitWebRTC()
        {
            var webRTC = new SorceryWebRTCHandler(_iceServers);
            webRTC.PlugInId = _audio_Bridge_Handle_Id;
            webRTC.Description = "Audio Bridge";
            webRTC.LocalSdpReadytoSend += _webRTC_LocalSdpReadytoSend;
            webRTC.IceCandidateReadytoSend += _webRTC_IceCandidateReadytoSend;
            webRTC.OnPeerConnectionConnected += _webRTC_OnPeerConnectionConnected;
            webRTC.OnPeerConnectionClose += _webRTC_OnPeerConnectionClose;
            webRTC.CreatePeerConnection();
            _webRTC = webRTC;
            _peerConnection = (RTCPeerConnection)webRTC.PeerConnection;
        }

        /// <summary>
        /// Create the microphone source and speaker sink and offer one audio track (Opus, the audio
        /// bridge's codec, then G.711) that sends and receives.
        /// </summary>
        protected override void CreateAudioDevice()
        {
            _audioSource = CreateAudioSource(AudioInputName);
            _audioSink = CreateAudioSink(AudioOutputName);
            var formats = new List<SDPAudioVideoMediaFormat>
            {
                new SDPAudioVideoMediaFormat(111, "opus/48000/2", "minptime=10;useinbandfec=1"),
                new SDPAudioVideoMediaFormat(0, "PCMU/8000"),
                new SDPAudioVideoMediaFormat(8, "PCMA/8000")
            };
            _peerConnection?.addTrack(new MediaStreamTrack(SDPMediaTypesEnum.audio, formats, MediaStreamStatusEnum.SendRecv));
            Log.Information($"Audio devices {AudioInputName} / {AudioOutputName} have been created.", "CreateAudioDevice");
        }

        private SDL2AudioSource CreateAudioSource(string deviceName)
        {
            var source = new SDL2AudioSource(deviceName);
            source.OnAudioSourceError += _audioSource_OnAudioSourceError;
            return source;
        }

        private SDL2AudioEndPoint CreateAudioSink(string deviceName)
        {
            var sink = new SDL2AudioEndPoint(deviceName);
            sink.OnAudioSinkError += _audioSink_OnAudioSinkError;
            return sink;
        }

        /// <summary>
        /// Start the microphone and the speaker.
        /// </summary>
        protected override async Task StartAudioVideoDevice()
        {
            isDevicesStarted = true;
            if (_audioSource != null)
                await _audioSource.StartAudio();
            if (_audioSink != null)
                await _audioSink.StartAudioSink();
            Log.Information("Audio devices have been started.", "StartAudioVideoDevice");
        }

        /// <summary>
        /// The microphone cannot be opened: the call goes on with the system's default one, and the
        /// app is told which device failed and which one is used instead.
        /// </summary>
        private async void _audioSource_OnAudioSourceError(string errorMessage)
        {
            Log.Error(errorMessage, "_audioSource_OnAudioSourceError");
            string failedDevice = AudioInputName;
            string newDevice = SDL2Helper.GetDefaultAudioDevice(true);
            FireAudioSourceErrorEvent(failedDevice, newDevice);
            if (newDevice != null && newDevice != failedDevice)
                await ChangeAudioInputDevice(newDevice);
        }

        private async void _audioSink_OnAudioSinkError(string errorMessage)
        {
            Log.Error(errorMessage, "_audioSink_OnAudioSinkError");
            string failedDevice = AudioOutputName;
            string newDevice = SDL2Helper.GetDefaultAudioDevice(false);
            FireAudioSinkErrorEvent(failedDevice, newDevice);
            if (newDevice != null && newDevice != failedDevice)
                await ChangeAudioOutputDevice(newDevice);
        }

        /// <summary>
        /// Change the speaker; the new one is started at once when the call's devices run.
        /// </summary>
        public override async Task ChangeAudioOutputDevice(string newAudioOutput)
        {
            Log.Information($"Audio Output has been changed from {AudioOutputName} to {newAudioOutput}.", "ChangeAudioOutputDevice");
            AudioOutputName = newAudioOutput;
            await CloseAudioSink();
            _audioSink = CreateAudioSink(newAudioOutput);
            if (isDevicesStarted)
                await _audioSink.StartAudioSink();
        }

        /// <summary>
        /// Change the microphone; the new one is started at once when the call's devices run.
        /// </summary>
        public override async Task ChangeAudioInputDevice(string newAudioInput)
        {
            Log.Information($"Audio Input has been changed from {AudioInputName} to {newAudioInput}.", "ChangeAudioInputDevice");
            AudioInputName = newAudioInput;
            await CloseAudioSource();
            _audioSource = CreateAudioSource(newAudioInput);
            if (isDevicesStarted)
                await _audioSource.StartAudio();
        }

        /// <summary>
        /// Event receiver when the peer has been connected: the devices start.
        /// </summary>
        protected override async void _webRTC_OnPeerConnectionConnected(object sender, EventArgs e)
        {
            await StartAudioVideoDevice();
        }

        /// <summary>
        /// Event receiver when the peer has been closed.
        /// </summary>
        protected override void _webRTC_OnPeerConnectionClose(object sender, EventArgs e)
        {
            Log.Information("Audio Bridge PeerConnection has been closed.", "_webRTC_OnPeerConnectionClose");
        }

        private async Task CloseAudioSource()
        {
            if (_audioSource != null)
            {
                _audioSource.OnAudioSourceError -= _audioSource_OnAudioSourceError;
                await _audioSource.CloseAudio();
                _audioSource = null;
            }
        }

        private async Task CloseAudioSink()
        {
            if (_audioSink != null)
            {
                _audioSink.OnAudioSinkError -= _audioSink_OnAudioSinkError;
                await _audioSink.CloseAudioSink();
                _audioSink = null;
            }
        }

        /// <summary>
        /// Close the devices and the peer connection; a second call does nothing.
        /// </summary>
        public override async Task Dispose()
        {
            if (isDisposing)
                return;
            isDisposing = true;
            isDevicesStarted = false;
            await CloseAudioSource();
            await CloseAudioSink();
            if (_webRTC != null)
            {
                _webRTC.LocalSdpReadytoSend -= _webRTC_LocalSdpReadytoSend;
                _webRTC.IceCandidateReadytoSend -= _webRTC_IceCandidateReadytoSend;
                _webRTC.OnPeerConnectionConnected -= _webRTC_OnPeerConnectionConnected;
                _webRTC.OnPeerConnectionClose -= _webRTC_OnPeerConnectionClose;
                _peerConnection?.Close("Leaving the audio bridge");
                _webRTC.Dispose();
            }
            _peerConnection = null;
            _webRTC = null;
            Log.Information("Audio Bridge devices and PeerConnection have been disposed.", "Dispose");
        }
    }
