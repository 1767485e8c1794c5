/*
 * Wraps a Janus video-room integration and re-raises its events from this service, with this
 * service as sender. The order is: Init stores the transport, client and session;
 * InitVideoInitegration builds the integration, hooks its events, initializes it with those
 * objects and attaches a plugin for the caller; then PluginReady runs for each ready plugin to
 * join as publisher or subscriber. The other public methods delegate media actions to the
 * integration. Those using ?. do nothing before it exists, while ChangeVideoCameraDevice,
 * ChangeVideoSource, StartVideoSource, PublishVideo, SendVideoSourceOffer, VideoMediaReady and
 * Leave require it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Alpha.Logging;
using Comm.Net.Models;
using Comm.Net.ViewModels;
using CSharp.WebRTC.FFmpeg.CrossPlatform.Integration;
using CSharp.WebRTC.Interfaces;
using Sharp.Janus.Client;
using Sharp.Janus.Client.AbstractClasses;
using Sharp.Janus.Client.Integration;
using Sharp.Janus.Client.Plugins;
using Sharp.Janus.Client.ResponseRequest;

namespace Comm.Net.Services;

public class VideoRoomService
{
    #region Init properties

    /// <summary>
    /// Set only by Init and passed on to each new integration; PluginReady reads plugins from the
    /// session.
    /// </summary>
    private JanusTransport _web_socket_transport;
    private JanusClient _janusClient;
    private JanusSession _janusSession;
    private JanusVideoRoomPluginIntegration _video_integration;

    #endregion

    #region Event Handlers

    public event EventHandler<VideoRoomEventMessage> VIDEO_ROOM_JOINED_EVENT;
    public event EventHandler<UpdateParticipantListEventArgs> VIDEO_PARTICIPANT_UPDATE_LIST;
    public event EventHandler<NewPublisher> NEW_VIDEO_PUBLISHER;
    public event EventHandler<VideoRoomEventMessage> VIDEO_PUBLISHED_EVENT;
    public event EventHandler<VideoRoomEventMessage> VIDEO_PLUGIN_DETACHED;
    public event EventHandler<UpdateVideoFrameEventArgs> UPDATE_VIDEO_FRAME;
    public event EventHandler<VideoRoomEventMessage> UNPUBLISH_EVENT;
    public event EventHandler<WebRTCUp> VIDEO_WEB_RTC_UP;
    public event EventHandler<VideoRoomEventMessage> VIDEO_RECIEVING_STATUS;
    public event EventHandler<EventArgs> CAMERA_IN_USE;

    #endregion

    #region Public methods

    /// <summary>
    /// Must run before InitVideoInitegration, which hands these three objects to the integration's
    /// Init.
    /// </summary>
    public void Init(JanusTransport socket_transport, JanusClient janusClient, JanusSession janusSession)
    {
        _web_socket_transport = socket_transport;
        _janusClient = janusClient;
        _janusSession = janusSession;
    }

    /// <summary>
    /// We can initialze from caller.
    /// </summary>
    /// <param name="ice_servers"></param>
    /// <param name="caller"></param>
    /// <param name="RoomId"></param>
    public void InitVideoInitegration(List<RTCIceServer> ice_servers, long caller,long RoomId)
    {
        // Each call creates a new integration for this caller and room with the given ICE servers.
        _video_integration = new VideoRoomCrossPlatformIntegration(caller, RoomId,ice_servers);

        // Handlers are hooked before Init and AttachVideoPlugin, so events raised while attaching
        // already reach this service's subscribers.
        _video_integration.ROOM_JOINED_EVENT += _video_integration_ROOM_JOINED_EVENT;
        _video_integration.VIDEO_PUBLISHED_EVENT += _video_integration_VIDEO_PUBLISHED_EVENT;
        _video_integration.UNPUBLISH_EVENT += _video_integration_UNPUBLISH_EVENT;
        _video_integration.UPDATE_VIDEO_FRAME += _video_integration_UPDATE_VIDEO_FRAME;
        _video_integration.VIDEO_WEB_RTC_UP += _video_integration_VIDEO_WEB_RTC_UP;
        _video_integration.VIDEO_RECIEVING_STATUS += _video_integration_VIDEO_RECIEVING_STATUS;
        _video_integration.PLUGIN_DETACHED += _video_integration_PLUGIN_DETACHED;
        _video_integration.UPDATE_PARTICIPANT_LIST += _video_integration_UPDATE_PARTICIPANT_LIST;
        _video_integration.NEW_VIDEO_PUBLISHER += _video_integration_NEW_VIDEO_PUBLISHER;
        _video_integration.CAMERA_IN_USE += _video_integration_CAMERA_IN_USE;
        _video_integration.Init(_web_socket_transport, _janusClient, _janusSession);

        Log.Information($"Attaching Video Room Plugin for - {caller}.", nameof(InitVideoInitegration));
        // Attachment completes asynchronously. The plugin-ready response is handled later through
        // PluginReady.
        _video_integration.AttachVideoPlugin(caller);
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Sends a new EventArgs with this service as sender; the other forwarders keep the original
    /// event data.
    /// </summary>
    private void _video_integration_CAMERA_IN_USE(object sender, EventArgs e)
    {
        CAMERA_IN_USE?.Invoke(this, new EventArgs());
    }

    private void _video_integration_ROOM_JOINED_EVENT(object sender, VideoRoomEventMessage e)
    {
        VIDEO_ROOM_JOINED_EVENT?.Invoke(this, e);
    }

    private void _video_integration_UPDATE_PARTICIPANT_LIST(object sender, UpdateParticipantListEventArgs e)
    {
        VIDEO_PARTICIPANT_UPDATE_LIST?.Invoke(this, e);
    }

    private void _video_integration_NEW_VIDEO_PUBLISHER(object sender, NewPublisher e)
    {
        NEW_VIDEO_PUBLISHER?.Invoke(this, e);
    }

    private void _video_integration_VIDEO_PUBLISHED_EVENT(object sender, VideoRoomEventMessage e)
    {
        VIDEO_PUBLISHED_EVENT?.Invoke(this, e);
    }

    private void _video_integration_PLUGIN_DETACHED(object sender, VideoRoomEventMessage e)
    {
        VIDEO_PLUGIN_DETACHED?.Invoke(this, e);
    }

    private void _video_integration_UPDATE_VIDEO_FRAME(object sender, UpdateVideoFrameEventArgs e)
    {
        UPDATE_VIDEO_FRAME?.Invoke(this, e);
    }

    private void _video_integration_UNPUBLISH_EVENT(object sender, VideoRoomEventMessage e)
    {
        UNPUBLISH_EVENT?.Invoke(this, e);
    }

    private void _video_integration_VIDEO_WEB_RTC_UP(object sender, WebRTCUp e)
    {
        VIDEO_WEB_RTC_UP?.Invoke(this, e);
    }

    private void _video_integration_VIDEO_RECIEVING_STATUS(object sender, VideoRoomEventMessage e)
    {
        VIDEO_RECIEVING_STATUS?.Invoke(this, e);
    }

    /// <summary>
    /// Sets the flag on the current integration; it must exist.
    /// </summary>
    public void VideoMediaReady()
    {
        _video_integration.IsMediaReady = true;
    }

    /// <summary>
    /// Finds the plugin by the response's data id and casts it. The cast throws
    /// InvalidCastException if that entry is not a video-room plugin.
    /// </summary>
    public void PluginReady(object sender, JanusBaseResponse e, bool isScreenShare, VideoViewModel videoViewModel, long caller, long videoRoomId, bool isVideoMuted)
    {
        var p = (JanusVideoRoomPlugin)_janusSession.Plugins[e.data.id];

        // The screen-share flag is set even when no view model is given; the integration is only
        // told the plugin is ready when one is.
        p.IsScreenShare = isScreenShare;

        if (videoViewModel is not null)
        {

            _video_integration.Plugin_Ready(sender, e);

            if (videoViewModel.IsPublisher)
            {
                Log.Information($"\nPublisher's({videoViewModel.UserName}-{videoViewModel.PublisherId}) Video Plugin id - {videoViewModel.PluginId}.", nameof(PluginReady));

                // The caller id is used both as the numeric publisher id and, as a string, for the
                // display name argument.
                _video_integration.JoinAsPublisher(caller, caller.ToString(), videoRoomId, isVideoMuted);
            }
            else
            {
                // A subscriber joins only when its status is exactly "Connected" (case-sensitive),
                // it is marked subscribed and it has a publisher id; otherwise nothing is sent to
                // Janus.
                if (videoViewModel.OriginalStatus == "Connected" && videoViewModel.IsSubscribed)
                {
                    Log.Information($"\nSubscriber's({videoViewModel.UserName}-{videoViewModel.PublisherId}) Video Plugin id - {videoViewModel.PluginId}.", nameof(PluginReady));

                    if(videoViewModel.PublisherId.HasValue)
                    {
                        _video_integration.JoinAsSubscriber(videoViewModel.PublisherId.Value);
                        Log.Information($"Join As Subscriber message has been sent to Janus: {videoViewModel.UserName}-{videoViewModel.PublisherId}", nameof(PluginReady));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when no integration exists yet.
    /// </summary>
    public void CreatePlugin4NewParticipant(long sub_id)
    {
        _video_integration?.CreatePlugin4NewParticipant(sub_id);
    }

    public async Task ShowScreenShare(string monitorName)
    {
        // The screen is shared at a fixed 1280x720. With no integration, this finishes at once.
        await (_video_integration?.ShowScreenShare(monitorName, 1280, 720) ?? Task.CompletedTask);
    }

    public async Task ChangeVideoCameraDevice(string newDeviceName)
    {
        await _video_integration.ChangeVideoCameraDevice(newDeviceName);
    }

    /// <summary>
    /// Limits the remote participant video frame by calculating with the bitrate.
    /// If the framerate is 60, setting the value to 30 will reduce
    /// the remote video frames by half
    /// </summary>
    /// <param name="pluginId"></param>
    /// <param name="isScreenShare"></param>
    public void UpdateDecoderFrameRate(long pluginId, bool isScreenShare)
    {
        _video_integration?.UpdateDecoderFrameRate(pluginId, isScreenShare);
    }

    /// <summary>
    /// Mutes or unmutes first, then switches input. Unmuting calls ChangeVideoSource; muting
    /// selects the given camera device.
    /// </summary>
    public async Task MutePubVideo(bool isMute, string cameraDevice)
    {
        if(_video_integration is not null)
        {
            _video_integration.MutePubVideo(isMute);

            if(!isMute)
                await _video_integration.ChangeVideoSource();
            else
                await _video_integration.ChangeVideoCameraDevice(cameraDevice);
        }
    }

    /// <summary>
    /// It is more precise to MUTE or UNMUTE, the video. It should not include other business logic
    /// just make it clean.
    /// </summary>
    /// <param name="isMute"></param>
    public void MutePubVideo(bool isMute)
    {
        if (_video_integration is not null)
        {
            _video_integration.MutePubVideo(isMute);
        }
    }

    public async Task ChangeVideoSource()
    {
        await _video_integration.ChangeVideoSource();
    }

    public async Task StartVideoSource()
    {
        await _video_integration.StartVideoSource();
    }

    /// <summary>
    /// The camera name is stored before any publish and must not wait for the plugin id.
    /// </summary>
    public async Task PublishVideo(VideoViewModel videoViewModel, string cameraDevice)
    {
        // The camera name is set even when videoViewModel is null, so a later source change uses it.
        _video_integration.WebCamName = cameraDevice;

        if (videoViewModel is not null)
        {
            // Publishing happens only when the view model already has a plugin id; otherwise only
            // the camera name is stored.
            if (videoViewModel.PluginId.HasValue) await _video_integration.PublishVideo(videoViewModel.PluginId.Value);
        }
    }

    /// <summary>
    /// We need this call so we can renegotiate the peerConnection
    /// of the Publisher with the remote participants.
    /// </summary>
    public async Task SendVideoSourceOffer()
    {
        await _video_integration.SendVideoSourceOffer();
    }

    public void PullParticipantList()
    {
        // The participant list arrives later through VIDEO_PARTICIPANT_UPDATE_LIST.
        _video_integration?.GetParticipants();
    }

    /// <summary>
    /// Unsubscribe is a message to remote.
    /// </summary>
    /// <param name="pluginId">Plugin to detach</param>
    public void Unsubscribe(long pluginId)
    {
        // Does nothing when no integration exists.
        _video_integration?.DetachPlugin(pluginId);
    }

    /// <summary>
    /// Requires the integration created by InitVideoInitegration.
    /// </summary>
    public void Leave()
    {
        _video_integration.Leave();
    }

    /// <summary>
    /// Disposes the integration. The field keeps the disposed object until InitVideoInitegration
    /// replaces it.
    /// </summary>
    internal void EndCall()
    {
        _video_integration?.Dispose();
    }

    #endregion
}
