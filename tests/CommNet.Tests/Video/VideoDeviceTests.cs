using System.Collections.Concurrent;
using AudioDevice;
using CSharp.WebRTC.FFmpeg.CrossPlatform.Integration;
using CSharp.WebRTC.Interfaces;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;
using Xunit;

namespace CommNet.Tests.Video;

/// <summary>The camera is one device, so these run in the one-at-a-time Janus collection with the call test.</summary>
[Collection("Janus")]
public class VideoDeviceTests
{
    [Fact]
    public void Camera_watcher_reports_nothing_while_the_cameras_stay()
    {
        var manager = new VideoDeviceManager();
        var changes = new ConcurrentQueue<DeviceInfoArgs>();
        manager.DeviceChanged += (_, e) => changes.Enqueue(e);
        manager.RegisterNotificationClient();
        Thread.Sleep(2300); // the first poll at once, then two more
        manager.Dispose();
        Assert.Empty(changes);
    }

    [Fact]
    public async Task Settings_preview_shows_camera_frames_until_closed()
    {
        var camera = FFmpegCameraManager.GetCameraDevices().Single();
        var preview = new VideoCaptureDevice();
        var frames = new BlockingCollection<UpdateVideoFrameEventArgs>();
        preview.UPDATE_VIDEO_FRAME += (_, e) => frames.Add(e);
        preview.CaptureVideo(camera.Path);

        Assert.True(frames.TryTake(out var frame, 5000), "no frame");
        Assert.True(frame.IsLocal);
        // What RawImageExtension's Bgr path, used by the settings window, accepts.
        Assert.Equal((VideoPixelFormatsEnum.Bgr, frame.RawImage.Width * 3), (frame.RawImage.PixelFormat, frame.RawImage.Stride));
        Assert.True(Helper.IsCameraInUse(camera.Path));

        // A second preview of the busy camera, and one of a camera that is not there, show nothing.
        foreach (var path in new[] { camera.Path, "/dev/video9" })
        {
            var other = new VideoCaptureDevice();
            var count = 0;
            other.UPDATE_VIDEO_FRAME += (_, _) => count++;
            other.CaptureVideo(path);
            Thread.Sleep(200);
            other.Dispose();
            Assert.Equal(0, count);
        }

        await preview.CloseVideo();
        preview.Dispose();
        Assert.False(Helper.IsCameraInUse(camera.Path));
        while (frames.TryTake(out _)) { }
        Assert.False(frames.TryTake(out _, 300), "a frame after CloseVideo");
    }
}
