using SIPSorceryMedia.Abstractions;
using SIPSorcery.Net;
using SIPSorceryMedia.FFmpeg;

namespace CSharp.WebRTC.FFmpeg.CrossPlatform.Integration;

    public partial class VideoRoomCrossPlatformIntegration
    {
        /// <summary>
        /// Set up the receive-only video track of a subscriber and its decoder.
        /// </summary>
        /// <param name="pluginId">Plugin Id of the subscriber.</param>
        protected override void SetupRemoteVideoTrack(long pluginId)
        {
            var peerConnection = (RTCPeerConnection)_subscriber_webRTC[pluginId].PeerConnection;
            var videoSink = new FFmpegVideoEndPoint();

            // Decoded remote frames are raised under the subscriber's plugin id and marked as not
            // local; the handler is kept so RemoveVideoSink can unhook it.
            VideoSinkSampleDecodedFasterDelegate handler = (rawImage) => FireUpdateVideoControlEvent(rawImage, pluginId, false);
            videoSink.OnVideoSinkDecodedSampleFaster += handler;

            peerConnection.addTrack(new MediaStreamTrack(videoSink.GetVideoSinkFormats(), MediaStreamStatusEnum.RecvOnly));
            peerConnection.OnVideoFormatsNegotiated += (formats) => videoSink.SetVideoSinkFormat(formats.First());
            peerConnection.OnVideoFrameReceived += videoSink.GotVideoFrame;

            _subscriber_video_sink[pluginId] = videoSink;
            video_sink_handler[pluginId] = handler;
            _sub_Peerconnections[pluginId] = peerConnection;
        }
    }
