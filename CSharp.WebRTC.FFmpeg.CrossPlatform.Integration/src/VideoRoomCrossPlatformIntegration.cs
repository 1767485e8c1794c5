/*
 * Ties a Janus video room session to SIPSorcery peer connections and FFmpeg video: one publisher
 * connection fed by a swappable local source (camera, placeholder source or screen capture), plus
 * one subscriber connection and decoding endpoint per plugin id. The current source's encoded
 * samples are wired to the publisher connection's SendVideo, and its raw frames raise the
 * update-video-control event with the publisher handle id. The first format agreed during
 * negotiation is stored and reused by every replacement source, so swaps should follow
 * negotiation. Subscriber objects sit in dictionaries keyed by plugin id and are torn down as
 * sink, then connection, then handler. Dispose runs once, clearing subscribers before the
 * publisher.
 */
using SIPSorceryMedia.Abstractions;
using SIPSorcery.Net;
using SIPSorceryMedia.FFmpeg;

using CSharp.WebRTC.Interfaces;
using CSharp.Sorcery.WebRTC;

using Sharp.Janus.Client.Plugins;
using Sharp.Janus.Client.Integration;
using Alpha.Logging;
using System.Drawing;
using System.Runtime.InteropServices;
namespace CSharp.WebRTC.FFmpeg.CrossPlatform.Integration;

    public partial class VideoRoomCrossPlatformIntegration : JanusVideoRoomPluginIntegration
    {
        /// <summary>
        /// Taken from the publisher handler in InitWebRTC4Pub and set to null by Unpublish; every
        /// step that wires a source checks it first.
        /// </summary>
        private RTCPeerConnection _pub_peerConnection;

        /// <summary>
        /// Current publisher source; each swap method replaces it, and CloseVideoSource unhooks it
        /// and sets it to null, so it can be null between a close and the next assignment.
        /// </summary>
        private FFmpegVideoSource _videoSource;

        /// <summary>
        /// Codec that the create methods pass to RestrictFormats, which limits the formats the
        /// publisher track offers.
        /// </summary>
        private VideoCodecsEnum _VideoCodec;
        /// <summary>
        /// Filled from the first entry of OnVideoFormatsNegotiated; screen, camera and placeholder
        /// swaps all apply it before use, so a swap made before negotiation gets the field's
        /// initial value.
        /// </summary>
        private VideoFormat _negotiatedVideoFormat;

        /// <summary>
        /// Decoding endpoints per subscriber plugin id; started when that subscriber connects and
        /// closed in RemoveVideoSink.
        /// </summary>
        private Dictionary<long, FFmpegVideoEndPoint> _subscriber_video_sink = new Dictionary<long, FFmpegVideoEndPoint>();
        /// <summary>
        /// Keeps the delegate attached to each sink so RemoveVideoSink can unsubscribe the same
        /// instance; entries are removed together with the sink.
        /// </summary>
        private Dictionary<long, VideoSinkSampleDecodedFasterDelegate> video_sink_handler = new Dictionary<long, VideoSinkSampleDecodedFasterDelegate>();
        /// <summary>
        /// Subscriber peer connections per plugin id, closed and removed by RemovePeerConnection.
        /// </summary>
        private Dictionary<long, RTCPeerConnection> _sub_Peerconnections = new Dictionary<long, RTCPeerConnection>();

        /// <summary>
        /// Set before the first await in Dispose and never reset, so a second Dispose call, even
        /// while the first is still awaiting, does nothing.
        /// </summary>
        bool isDisposing = false;

        /// <summary>
        /// Constructor of main class.
        /// </summary>
        /// <param name="pubId">The publisher Id to publish video.</param>
        /// <param name="roomId">The video room Id to create, publish and join to publish.</param>
        /// <param name="iceServers">STUN and TURN severs credentials for WebRTC.</param>
        public VideoRoomCrossPlatformIntegration(long pubId, long roomId, List<CSharp.WebRTC.Interfaces.RTCIceServer> iceServers) 
        {
            RoomId = roomId;
            _publisherId = pubId;
            _iceServers = iceServers;
            // Both source-creating methods restrict formats to this codec, so changing it here
            // changes what the publisher track offers.
            _VideoCodec = VideoCodecsEnum.VP9;
        }

        /// <summary>
        /// Initialize WebRTC objects for publisher.
        /// </summary>
        protected override void InitWebRTC4Pub()
        {
            _pub_webRTC = new SorceryWebRTCHandler(_iceServers);
            // The handler carries the publisher handle id, so _publisher_Handle_Id must be set
            // before this runs.
            _pub_webRTC.PlugInId = _publisher_Handle_Id;
            _pub_webRTC.Description = "Video Room";
            // These four handlers are attached before CreatePeerConnection; Unpublish detaches the
            // same four.
            _pub_webRTC.LocalSdpReadytoSend += _pub_webRTC_LocalSdpReadytoSend;
            _pub_webRTC.OnPeerConnectionConnected += _pub_webRTC_OnPeerConnectionConnected;
            _pub_webRTC.OnPeerConnectionClose += _pub_webRTC_OnPeerConnectionClose;
            _pub_webRTC.IceCandidateReadytoSend += _pub_webRTC_IceCandidateReadytoSend;
            _pub_webRTC.CreatePeerConnection();

            if (_pub_webRTC != null)
            {
                // The cast requires the handler's connection to be a SIPSorcery RTCPeerConnection;
                // any other type throws InvalidCastException.
                _pub_peerConnection = (RTCPeerConnection)_pub_webRTC.PeerConnection;
                // Media timeouts are only logged, with no other handling.
                _pub_peerConnection.OnTimeout += (mediaType) => Log.Information($"Peer connection timeout on media {mediaType}.", "InitWebRTC4Pub");
            }
        }

        /// <summary>
        /// Get a default webcam path.
        /// </summary>
        /// <returns>Returns a web cam path.</returns>
        public string GetVideoPath()
        {
            // Exact, case-sensitive match on WebCamName, first match wins; with no match the path
            // is an empty string, for example after ChangeVideoSource renames the device to its
            // fixed label.
            var cameraDevice = FFmpegCameraManager.GetCameraDevices().FirstOrDefault(c => c.Name == WebCamName);

            return cameraDevice == null ? string.Empty : cameraDevice.Path;
        }

        /// <summary>
        /// Publish video and show screen sharing.
        /// </summary>
        /// <param name="monitorName">Monitor name.</param>
        /// <param name="width">Monitor width.</param>
        /// <param name="height">Monitor height.</param>
        /// <returns>Task</returns>
        public override async Task ShowScreenShare(string monitorName, int width = 1920, int height = 1080)
        {
            // Monitor chosen by exact name match, first match wins.
            var monitorDevice = FFmpegMonitorManager.GetMonitorDevices().FirstOrDefault(c => c.Name == monitorName);
            FFmpegScreenSource screenSource = null;
            // A monitor reporting zero width or height is captured with the caller's size at the
            // monitor's origin; for a 0x0 monitor at (1920,0) with default arguments the crop is
            // 1920x1080 at (1920,0).
            if (monitorDevice.Rect.Width == 0 || monitorDevice.Rect.Height == 0)
            {
                // Rectangle is a struct, so this copy is edited without changing the device's own
                // Rect.
                System.Drawing.Rectangle crop = monitorDevice.Rect;
                crop.Width = width;
                crop.Height = height;
                crop.X = monitorDevice.Rect.X;
                crop.Y = monitorDevice.Rect.Y;

                Log.Information($"Screen sharing has been started - Name- {monitorDevice.Name}, Path- {monitorDevice.Path}, Crop- {crop.Width.ToString()}:{crop.Height.ToString()}.", "ShowScreenShare");
                screenSource = new FFmpegScreenSource(monitorDevice.Path, crop, 10);
                screenSource.IsScreenShare = true;
            }
            else
            {
                Log.Information($"Screen sharing has been started - Name- {monitorDevice.Name}, Path- {monitorDevice.Path}, Crop- {monitorDevice.Rect.Width.ToString()}:{monitorDevice.Rect.Height.ToString()}.", "ShowScreenShare");
                screenSource = new FFmpegScreenSource(monitorDevice.Path, monitorDevice.Rect, 10);
                screenSource.IsScreenShare = true;
            }

            if (screenSource != null)
            {
                // The new source takes the stored negotiated format before starting, so it encodes
                // in the format the publisher connection already agreed on.
                screenSource.SetVideoSourceFormat(_negotiatedVideoFormat);
                // The old source is closed only after the new one is built; CloseVideoSource also
                // unhooks the old source's SendVideo so two sources never feed the connection.
                await CloseVideoSource();

                await screenSource.StartVideo();
                // No new track is added; the new source's samples go out on the track added when
                // the first source was created.
                if (_pub_peerConnection != null)
                    screenSource.OnVideoSourceEncodedSample += _pub_peerConnection.SendVideo;
                screenSource.OnVideoSourceRawSampleFaster += _videoSource_OnVideoSourceRawSampleFaster;
            }

            // Assigned after StartVideo, so if starting throws, _videoSource stays null from the
            // close above.
            _videoSource = screenSource;
        }

        /// <summary>
        /// Create a default video source used when no web cam is available.
        /// </summary>
        protected override void CreateVideoSource()
        {
            Log.Information("Video Source Device has been created.", "CreateVideoSource");
            // Placeholder source with no device, used when no camera matches WebCamName or the
            // camera is busy.
            _videoSource = new FFmpegVideoSource();
            _videoSource.IsScreenShare = false;
            // Restricting formats before building the track makes the track offer only the chosen
            // codec.
            _videoSource.RestrictFormats(x => x.Codec == _VideoCodec);
            // Send-only track built from the restricted formats; the source itself is started
            // later by StartVideoSource.
            MediaStreamTrack videoTrack = new MediaStreamTrack(_videoSource.GetVideoSourceFormats(), MediaStreamStatusEnum.SendOnly);
            if (_pub_peerConnection != null)
            {
                _pub_peerConnection.addTrack(videoTrack);
                _videoSource.OnVideoSourceEncodedSample += _pub_peerConnection.SendVideo;
                _videoSource.OnVideoSourceRawSampleFaster += _videoSource_OnVideoSourceRawSampleFaster;

                // The handler reads the _videoSource field when negotiation fires, so it
                // configures whichever source is current then, and it stores the format for later
                // swaps.
                _pub_peerConnection.OnVideoFormatsNegotiated += (formats) =>
                {
                    _negotiatedVideoFormat = formats.First();
                    _videoSource.SetVideoSourceFormat(_negotiatedVideoFormat);
                };
            }
        }

        /// <summary>
        /// Create a camera device or display an virtual avatar if web cam not used or busy.
        /// </summary>
        protected override void CreateVideoCameraDevice()
        {
            // A null device list or no name match both give false and fall back to the placeholder
            // source.
            bool hasCamera = FFmpegCameraManager.GetCameraDevices()?.Any(c => c.Name.Equals(WebCamName)) ?? false;
            if (!hasCamera)
            {
                CreateVideoSource();
                return;
            }

            // The in-use check is skipped on macOS, where the camera is opened directly.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                bool isCameraInUsed = SIPSorceryMedia.FFmpeg.Helper.IsCameraInUse(GetVideoPath(), null);

                if (isCameraInUsed)
                {
                    CreateVideoSource();
                    // The placeholder is created before the camera-in-use event is raised, so
                    // listeners already have a source to show.
                    FireCameraInUseEvent();              
                    return;
                }
            }

            Log.Information($"Video Camera {WebCamName} Device has been created.", "CreateVideoCameraDevice");
            // Opens the device that GetVideoPath resolves for WebCamName.
            _videoSource = new FFmpegCameraSource(GetVideoPath());
            _videoSource.RestrictFormats(x => x.Codec == _VideoCodec);
            _videoSource.IsScreenShare = false;
            // Unlike CreateVideoSource, the raw-frame handler is attached before the connection
            // check, so local frames are forwarded even without a publisher connection.
            _videoSource.OnVideoSourceRawSampleFaster += _videoSource_OnVideoSourceRawSampleFaster;
            MediaStreamTrack videoTrack = new MediaStreamTrack(_videoSource.GetVideoSourceFormats(), MediaStreamStatusEnum.SendOnly);
            if (_pub_peerConnection != null)
            {
                _pub_peerConnection.addTrack(videoTrack);
                _videoSource.OnVideoSourceEncodedSample += _pub_peerConnection.SendVideo;
                // Same negotiation handling as CreateVideoSource: the first format is stored and
                // applied to the current source.
                _pub_peerConnection.OnVideoFormatsNegotiated += (formats) =>
                {
                    _negotiatedVideoFormat = formats.First();
                    _videoSource.SetVideoSourceFormat(_negotiatedVideoFormat);
                };
            }
        }

        /// <summary>
        /// Change camera device.
        /// </summary>
        /// <param name="newDeviceName">New camera name.</param>
        /// <returns>Task</returns>
        public override async Task ChangeVideoCameraDevice(string newDeviceName)
        {
            Log.Information($"Video Camera has been changed from {this.WebCamName} to {newDeviceName}.", "ChangeVideoCameraDevice");
            // The new name is stored first so GetVideoPath resolves the new device; if that camera
            // is busy, ChangeVideoSource then replaces the name with its fixed label.
            this.WebCamName = newDeviceName;

            FFmpegCameraSource cameraSource = null;

            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    bool isCameraInUsed = SIPSorceryMedia.FFmpeg.Helper.IsCameraInUse(GetVideoPath(), null);

                    if (isCameraInUsed)
                    {
                        // A busy camera falls back to the placeholder, which also raises the
                        // unpublish event, and then the camera-in-use event is raised.
                        await ChangeVideoSource();
                        FireCameraInUseEvent();
                        return;
                    }
                }

                // The old source is closed before the new camera is opened.
                await CloseVideoSource();

                cameraSource = new FFmpegCameraSource(GetVideoPath());
                cameraSource.IsScreenShare = false;
                if (cameraSource != null)
                {
                    // No RestrictFormats call here; the stored negotiated format is set directly.
                    cameraSource.SetVideoSourceFormat(_negotiatedVideoFormat);
                    await cameraSource.StartVideo();

                    // Assigned only after StartVideo succeeds; if it throws, the catch logs and
                    // _videoSource stays null from CloseVideoSource.
                    _videoSource = cameraSource;

                    if (_pub_peerConnection != null)
                        _videoSource.OnVideoSourceEncodedSample += _pub_peerConnection.SendVideo;
                    _videoSource.OnVideoSourceRawSampleFaster += _videoSource_OnVideoSourceRawSampleFaster;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers see the task complete normally.
                Log.Error($"An error occurred while changing the video camera device: {ex}", "ChangeVideoCameraDevice");
            }
        }

        /// <summary>
        /// Display virtual avatar.
        /// </summary>
        /// <returns>Task</returns>
        public override async Task ChangeVideoSource()
        {
            Log.Information("Video Source has been changed.", "ChangeVideoSource");
            // The fixed label replaces the camera name, so later GetVideoPath calls return an
            // empty string unless a device has this name.
            this.WebCamName = "Video Source";
            FFmpegVideoSource videoSource = null;

            videoSource = new FFmpegVideoSource();
            videoSource.IsScreenShare = false;
            if (videoSource != null)
            {
                // The stored format is applied before the old source is closed and this one takes
                // its place.
                videoSource.SetVideoSourceFormat(_negotiatedVideoFormat);
                await CloseVideoSource();

                // This placeholder is not started in this method; StartVideoSource starts whatever
                // _videoSource holds.
                _videoSource = videoSource;
                if (_pub_peerConnection != null)
                    _videoSource.OnVideoSourceEncodedSample += _pub_peerConnection.SendVideo;
                _videoSource.OnVideoSourceRawSampleFaster += _videoSource_OnVideoSourceRawSampleFaster;

                // Raises the unpublish event with an empty message after the placeholder is in
                // place.
                FireUnpublishEvent(new VideoRoomEventMessage());
            }
        }

        /// <summary>
        /// Start publishing video.
        /// </summary>
        /// <returns>Task</returns>
        public override async Task StartVideoSource()
        {
            // With no source yet, nothing starts; one of the create or swap methods must run
            // first.
            if (_videoSource != null)
            {
                await _videoSource.StartVideo();
                Log.Information("Video Source Device has been Started.", "StartVideoSource");
            }
        }

        /// <summary>
        /// Event receiver when publisher local peer has been connected.
        /// </summary>
        /// <param name="sender">WebRTC instance.</param>
        /// <param name="e">Event argument.</param>
        protected override void _pub_webRTC_OnPeerConnectionConnected(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Event receiver when publisher local peer has been disconnected.
        /// </summary>
        /// <param name="sender">WebRTC instance.</param>
        /// <param name="e">Event argument.</param>
        protected override void _pub_webRTC_OnPeerConnectionClose(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Event receiver when publisher raw sample received.
        /// </summary>
        /// <param name="durationMilliseconds">Sample duration in milliseconds.</param>
        /// <param name="rawImage">Raw image reference.</param>
        private void _videoSource_OnVideoSourceRawSampleFaster(uint durationMilliseconds, RawImage rawImage)
        {
            // Every raw frame from the current publisher source is passed on with the publisher
            // handle id.
            FireUpdateVideoControlEvent(rawImage, _publisher_Handle_Id, true);
        }

        /// <summary>
        /// Mute or unmute video.
        /// </summary>
        /// <param name="isMute"></param>
        public override void MuteVideo(bool isMute)
        {
            // Muting pauses the source, and unmuting resumes the same source; without a source
            // there is nothing to pause.
            if (isMute) 
                _videoSource?.Pause();
            else
                _videoSource?.ResumeVideo();
        }

        /// <summary>
        /// Initialize subscriber WebRTC and decode related objects.
        /// </summary>
        /// <param name="pluginId">Plugin Id of the subscriber.</param>
        protected override void InitSubPeerConnection(long pluginId)
        {
            // Indexer assignment replaces any existing handler for the same plugin id; the old
            // instance is not unsubscribed or disposed here.
            _subscriber_webRTC[pluginId] = new SorceryWebRTCHandler(_iceServers);
            _subscriber_webRTC[pluginId].PlugInId = pluginId;
            _subscriber_webRTC[pluginId].Description = "Video Room";
            _subscriber_webRTC[pluginId].LocalSdpReadytoSend += _sub_webRTC_LocalSdpReadytoSend;
            _subscriber_webRTC[pluginId].IceCandidateReadytoSend += _sub_webRTC_IceCandidateReadytoSend;
            _subscriber_webRTC[pluginId].OnPeerConnectionClose += _sub_webRTC_OnPeerConnectionClose;
            _subscriber_webRTC[pluginId].OnPeerConnectionConnected += _sub_webRTC_OnPeerConnectionConnected;
            // SetupRemoteVideoTrack runs only after this connection exists.
            _subscriber_webRTC[pluginId].CreatePeerConnection();

            SetupRemoteVideoTrack(pluginId);
        }

        /// <summary>
        /// Update the video decoder frame rate.
        /// </summary>
        /// <param name="pluginId">Plugin Id of the subscriber.</param>
        public override void UpdateDecoderFrameRate(long pluginId, bool isScreenShare)
        {
            
        }

        /// <summary>
        /// Event receiver when subscriber local peer has been connected.
        /// </summary>
        /// <param name="sender">WebRTC instance.</param>
        /// <param name="e">Event argument.</param>
        protected override async void _sub_webRTC_OnPeerConnectionConnected(object sender, EventArgs e)
        {

            // The plugin id comes from the sender's IWebRtc; a sink starts only if one is
            // registered for that id, but the log line runs either way.
            var pluginId = ((IWebRtc)sender).PlugInId;
            if (_subscriber_video_sink.ContainsKey(pluginId))
                await _subscriber_video_sink[pluginId].StartVideoSink();

            Log.Information($"Video Sink Device of {pluginId} has been Started.", "_sub_webRTC_OnPeerConnectionConnected");
        }

        /// <summary>
        /// Event receiver when subscriber local peer has been disconnected.
        /// </summary>
        /// <param name="sender">WebRTC instance.</param>
        /// <param name="e">Event argument.</param>
        protected override async void _sub_webRTC_OnPeerConnectionClose(object sender, EventArgs e)
        {
            var pluginId = ((IWebRtc)sender).PlugInId;
            Log.Information($"Peerconnection has been closed: {pluginId}", "_sub_webRTC_OnPeerConnectionClose");

            // Order: detach the plugin, raise the detached event, release local objects, remove
            // the plugin, then refresh participants; as async void, an exception here does not
            // reach the event raiser.
            DetachPlugin(pluginId);
            FirePluginDetachedEvent(new VideoRoomEventMessage { sender = pluginId });

            await RemoveSubscriber(pluginId);
            RemovePlugin(pluginId);
            GetParticipants();
        }

        /// <summary>
        /// Close video devices of subscriber and publisher.
        /// </summary>
        /// <returns>Task</returns>
        private async Task CloseVideoDevices()
        {
            try
            {
                Log.Information($"Disposing subscribers ({_subscriber_video_sink.Count}) video endpoints.", "CloseVideoDevices");
                // Keys are copied first because each removal changes the dictionary, and changing
                // a Dictionary while enumerating it throws.
                var keys = _subscriber_video_sink.Keys.ToList();
                foreach (var key in keys)
                {
                    await RemoveVideoSink(key);
                }

                // Sinks are closed before connections, and connections before their handlers,
                // matching RemoveSubscriber.
                Log.Information($"Disposing subscribers ({_sub_Peerconnections.Count}) peerconnection.", "CloseVideoDevices");
                keys = _sub_Peerconnections.Keys.ToList();
                foreach (var key in keys)
                {
                    RemovePeerConnection(key);
                }

                Log.Information($"Disposing subscribers ({_subscriber_webRTC.Count}) web rtc objects.", "CloseVideoDevices");
                keys = _subscriber_webRTC.Keys.ToList();
                foreach (var key in keys)
                {
                    DisposeWebRTC(key);
                }

                // The final Clear calls also drop entries whose value was null, which the Remove
                // methods leave in place.
                _subscriber_video_sink.Clear();
                video_sink_handler.Clear();
                _sub_Peerconnections.Clear();
                _subscriber_webRTC.Clear();
            }
            catch (Exception ex)
            {
                // Only the message is logged, and any step after the one that threw is skipped.
                Log.Information("Error occured in Subscriber disposing: " + ex.Message, "CloseVideoDevices");
            }
        }

        /// <summary>
        /// Remove peer connection of subscriber.
        /// </summary>
        /// <param name="pluginId">Plugin Id of subscriber.</param>
        private void RemovePeerConnection(long pluginId)
        {
            // An entry that exists with a null value is left in the dictionary; only a live
            // connection is closed and removed.
            if (_sub_Peerconnections.ContainsKey(pluginId))
            {
                if (_sub_Peerconnections[pluginId] != null)
                {
                    // Close runs before the entry is dropped, so the connection is shut down while
                    // still reachable.
                    _sub_Peerconnections[pluginId].Close("Removing Peerconnection");
                    _sub_Peerconnections[pluginId] = null;
                    _sub_Peerconnections.Remove(pluginId);
                    Log.Information($"PeerConnection of Subscriber - {pluginId} has been closed.", "RemovePeerConnection");
                }
            }
        }

        /// <summary>
        /// Dispose WebRTC object of subscriber.
        /// </summary>
        /// <param name="pluginId">Plugin Id of subscriber.</param>
        private void DisposeWebRTC(long pluginId)
        {
            if (_subscriber_webRTC.ContainsKey(pluginId))
            {
                if (_subscriber_webRTC[pluginId] != null)
                {
                    // The same four handlers attached in InitSubPeerConnection are unsubscribed
                    // before Dispose.
                    _subscriber_webRTC[pluginId].LocalSdpReadytoSend -= _sub_webRTC_LocalSdpReadytoSend;
                    _subscriber_webRTC[pluginId].IceCandidateReadytoSend -= _sub_webRTC_IceCandidateReadytoSend;
                    _subscriber_webRTC[pluginId].OnPeerConnectionClose -= _sub_webRTC_OnPeerConnectionClose;
                    _subscriber_webRTC[pluginId].OnPeerConnectionConnected -= _sub_webRTC_OnPeerConnectionConnected;
                    _subscriber_webRTC[pluginId].Dispose();
                    _subscriber_webRTC[pluginId] = null;
                    _subscriber_webRTC.Remove(pluginId);
                    Log.Information($"WebRTC of Subscriber - {pluginId} has been disposed.", "DisposeWebRTC");
                }
            }
        }

        /// <summary>
        /// Remove webRTC object of subscriber.
        /// </summary>
        /// <param name="pluginId">Plugin Id of subscriber.</param>
        private void RemoveWebRTC(long pluginId)
        {
            // Drops the entry without unsubscribing or disposing; after DisposeWebRTC in
            // RemoveSubscriber, it only finds an entry whose value was null.
            if (_subscriber_webRTC.ContainsKey(pluginId))
            {
                _subscriber_webRTC[pluginId] = null;
                _subscriber_webRTC.Remove(pluginId);
                Log.Information($"Removing WebRTC of Subscriber - {pluginId} from WebRTC subscriber collection.", "RemoveWebRTC");
            }
        }

        /// <summary>
        /// Remove video sink of subscriber.
        /// </summary>
        /// <param name="pluginId">Plugin Id of subscriber.</param>
        /// <returns>Task.</returns>
        private async Task RemoveVideoSink(long pluginId)
        {
            if (_subscriber_video_sink.ContainsKey(pluginId))
            {
                if (_subscriber_video_sink[pluginId] != null)
                {
                    // The sink is closed before its decoded-sample handler is removed and it is
                    // disposed.
                    await _subscriber_video_sink[pluginId].CloseVideo();
                    if (video_sink_handler.ContainsKey(pluginId))
                        _subscriber_video_sink[pluginId].OnVideoSinkDecodedSampleFaster -= video_sink_handler[pluginId];
                    _subscriber_video_sink[pluginId].Dispose();
                    _subscriber_video_sink[pluginId] = null;
                    
                    _subscriber_video_sink.Remove(pluginId);
                    
                    if (video_sink_handler.ContainsKey(pluginId))
                        video_sink_handler.Remove(pluginId);
                    
                    Log.Information($"Video Endpoint of Subscriber - {pluginId} has been closed.", "RemoveVideoSink");
                }
            }
        }

        /// <summary>
        /// Remove subscriber.
        /// </summary>
        /// <param name="pluginId">Plugin Id of subscriber.</param>
        /// <returns>Task</returns>
        protected override async Task RemoveSubscriber(long pluginId)
        {
            // Sink first, then peer connection, then handler, and a last pass on any handler entry
            // left behind.
            await RemoveVideoSink(pluginId);
            RemovePeerConnection(pluginId);
            DisposeWebRTC(pluginId);
            RemoveWebRTC(pluginId);
        }

        /// <summary>
        /// Unpublish video.
        /// </summary>
        /// <returns>Task</returns>
        protected override async Task Unpublish()
        {
            // The source is closed while _pub_peerConnection is still set.
            await CloseVideoSource();
            if (_pub_peerConnection != null)
            {
                _pub_peerConnection.OnTimeout -= (mediaType) => Log.Information($"Peer connection timeout on media {mediaType}.", "Unpublish");
                // The connection is closed before the handler that created it is disposed.
                _pub_peerConnection.Close("Removing Publisher Peerconnection");
                Log.Information("Publisher PeerConnection has been closed.", "Unpublish");
            }

            // Set to null even when it already was, so later source swaps skip the connection
            // wiring.
            _pub_peerConnection = null;

            if (_pub_webRTC != null)
            {
                // Detaches the four handlers attached in InitWebRTC4Pub before disposal.
                _pub_webRTC.LocalSdpReadytoSend -= _pub_webRTC_LocalSdpReadytoSend;
                _pub_webRTC.OnPeerConnectionConnected -= _pub_webRTC_OnPeerConnectionConnected;
                _pub_webRTC.OnPeerConnectionClose -= _pub_webRTC_OnPeerConnectionClose;
                _pub_webRTC.IceCandidateReadytoSend -= _pub_webRTC_IceCandidateReadytoSend;
                _pub_webRTC.Dispose();
                Log.Information("Publisher WebRTC object has been disposed.", "Unpublish");
            }

            _pub_webRTC = null;
        }

        /// <summary>
        /// Close video source of publisher.
        /// </summary>
        /// <returns>Task.</returns>
        private async Task CloseVideoSource()
        {
            try
            {
                if (_videoSource != null)
                {
                    // CloseVideoSource reads _pub_peerConnection while unhooking, so Unpublish
                    // calls it before that field is set to null; without a connection the source
                    // is still closed.
                    if (_pub_peerConnection != null)
                        _videoSource.OnVideoSourceEncodedSample -= _pub_peerConnection.SendVideo;
                    // Both sample events are unhooked before CloseVideo, so the closing source no
                    // longer feeds the connection or the raw-frame event.
                    _videoSource.OnVideoSourceRawSampleFaster -= _videoSource_OnVideoSourceRawSampleFaster;
                    await _videoSource.CloseVideo();
                    // Reached only if CloseVideo succeeds; if it throws, the catch runs and
                    // _videoSource keeps the closed source.
                    _videoSource = null;
                    Log.Information("Publisher video source device has been closed.", "CloseVideoSource");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at information level and swallowed, so callers go on with
                // their swap or teardown.
                Log.Information("Publisher video source error: " + ex.ToString(), "CloseVideoSource");
            }
        }

        /// <summary>
        /// Close all video devices; release all objects.
        /// </summary>
        /// <returns>Task</returns>
        public override async Task Dispose()
        {
            if (isDisposing == false)
            {
                isDisposing = true;
                Log.Information("Disposing video publisher and subscriber and peerconnection.", "Dispose");
                Log.Information("Disposing Subscribers.", "Dispose");
                // Subscribers are released before the publisher.
                await CloseVideoDevices();
                Log.Information("Disposing Publisher.", "Dispose");
                await Unpublish();
                // Suppresses finalization for this instance once both teardown steps have
                // completed.
                GC.SuppressFinalize(this);
                Log.Information("GC has been called.", "Dispose");
            }
        }
    }
