using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;

using CSharp.WebRTC.Interfaces;
using Alpha.Logging;
namespace CSharp.WebRTC.FFmpeg.CrossPlatform.Integration;

    /// <summary>
    /// Camera preview outside a call (settings window): raises every captured frame as a local
    /// UPDATE_VIDEO_FRAME.
    /// </summary>
    public class VideoCaptureDevice : IDisposable
    {
        private FFmpegCameraSource _cameraSource;

        public event EventHandler<UpdateVideoFrameEventArgs> UPDATE_VIDEO_FRAME;

        /// <summary>
        /// Open the camera at camPath and start raising its frames; a camera that cannot be opened
        /// is logged and raises nothing.
        /// </summary>
        /// <param name="camPath">Camera path.</param>
        public void CaptureVideo(string camPath)
        {
            try
            {
                _cameraSource = new FFmpegCameraSource(camPath);
                _cameraSource.OnVideoSourceRawSampleFaster += _cameraSource_OnVideoSourceRawSampleFaster;
                _cameraSource.StartVideo();
            }
            catch (Exception ex)
            {
                Log.Error($"Camera {camPath} could not be opened: {ex.Message}", "CaptureVideo");
                _cameraSource.OnVideoSourceRawSampleFaster -= _cameraSource_OnVideoSourceRawSampleFaster;
                _cameraSource = null;
            }
        }

        private void _cameraSource_OnVideoSourceRawSampleFaster(uint durationMilliseconds, RawImage rawImage)
        {
            UPDATE_VIDEO_FRAME?.Invoke(this, new UpdateVideoFrameEventArgs { RawImage = rawImage, IsLocal = true });
        }

        /// <summary>
        /// Stop the frames and release the camera.
        /// </summary>
        /// <returns>Task</returns>
        public async Task CloseVideo()
        {
            var cameraSource = _cameraSource;
            _cameraSource = null;
            if (cameraSource != null)
            {
                cameraSource.OnVideoSourceRawSampleFaster -= _cameraSource_OnVideoSourceRawSampleFaster;
                await cameraSource.CloseVideo();
            }
        }

        public void Dispose()
        {
            CloseVideo();
            GC.SuppressFinalize(this);
        }
    }
