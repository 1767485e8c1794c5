/*
 * Drives the media side of a call. The Janus session is handed to the audio-bridge and video-room
 * services, and plugin-ready events are answered. Mute, camera, screen-share and settings actions
 * become service calls, usually followed by a participant-data update that UpdateParticipantData
 * sends to the server; it does nothing until RoomResponse is set. Video frames reach
 * UpdatePictureBox, are converted to Avalonia bitmaps before the UI-thread hop, and are placed on
 * a tile or on the screen-share feed. Talking events reorder VideoViewModels: index 0 stays as the
 * user's own tile, and the least recent speaker is pushed to the end.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Lordezo.Wrapper.Models;
using CommunityToolkit.Mvvm.Messaging;
using Comm.Net.Configuration;
using Comm.Net.Controls;
using Comm.Net.Interfaces;
using Comm.Net.Messages;
using Comm.Net.Relay;
using CSharp.WebRTC.Interfaces;
using MQTTnet;
using Alpha.Logging;
using Newtonsoft.Json;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Media;
using Sharp.Janus.Client.ResponseRequest;
using Timer = System.Timers.Timer;
using CSharp.WebRTC.FFmpeg.CrossPlatform.Integration.Extensions;
using Sharp.Janus.Client;
using Sharp.Janus.Client.Plugins;
using SysTimer = System.Timers.Timer;
using System.Data;
using DynamicData;
using Comm.Net.Views;
using Avalonia.Media.Imaging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Comm.Net.Utility;

namespace Comm.Net.ViewModels;

public partial class AudioCallViewModel : ViewModelBase, IVideoCall, IAudioCall, IAudioStatus, IDisposable, IRecipient<OpenSettingsMessage>, IRecipient<IncomingCallMessage>, IRecipient<ScreenConfigMessage>
{
    /// <summary>
    /// Does nothing until the Janus session exists. The service receives the transport, client and
    /// session first, then the chosen input and output device names are read and passed on with the
    /// ICE servers.
    /// </summary>
    private void InitiateAudioCall()
    {
        if (IsJanusSessionCreated)
        {
            _audioBridgeService.Init(_webSocketTransport, _janusClient, _janusSession);
            string input = GetInputDeviceName();
            string output = GetOutputDeviceName();
            Log.Information($"Connecting to Audio Bridge with [{input}] - Input Device and [{output}] - Output Device.");
            _audioBridgeService.InitAudioInitegration(_iceServers, input, output);
        }
    }

    /// <summary>
    /// Same guard and order as the audio path; the video-room service is also given Caller and the
    /// room id.
    /// </summary>
    private void InitiateVideoCall()
    {
        if (IsJanusSessionCreated)
        {
            _videoRoomService.Init(_webSocketTransport, _janusClient, _janusSession);
            _videoRoomService.InitVideoInitegration(_iceServers, Caller, VideoRoomRoomId);
        }
    }

    /// <summary>
    /// Runs for each attached plugin. The response's data.id finds the plugin in the session, and
    /// the plugin's type decides which service is told. Events that arrive once the call is over
    /// are dropped by the IsInACall check.
    /// </summary>
    private void JanusSession_PluginReady(object? sender, Sharp.Janus.Client.ResponseRequest.JanusBaseResponse e)
    {
        if (!IsInACall) return;

        long id = e.data.id;
        JanusPlugin plugin = _janusSession.Plugins[id];
        switch (plugin)
        {
            case JanusAudioBridgePlugin:
                Log.Information($"\nAudio Bridge Plugin Id is {id}");
                // The current mute state is passed, so the bridge starts with the user's choice.
                _audioBridgeService.PluginReady(sender, e, AudioBridgeRoomId, Caller, IsAudioMuted);
                // Incoming calls join the room when they are accepted (IncomingCallAccepted).
                if (CallDirection != (int)Models.CallDirectionEnum.Incoming)
                {
                    _audioBridgeService.JoinToAudioRoom(Caller, IsAudioMuted);
                }
                break;
            case JanusVideoRoomPlugin:
                // The tile is matched by PublisherId against the plugin's Id. The new plugin id is
                // stored on it so that UpdatePictureBox can later find this tile by PluginId.
                VideoViewModel ? videoModel = VideoViewModels.FirstOrDefault(w => w.PublisherId == plugin.Id);
                if (videoModel != null)
                {
                    videoModel.PluginId = id;
                }
                // Without video mode or without a camera, the last argument is forced to true, so
                // the publisher starts with video muted. Otherwise it follows IsVideoMuted.
                if (IsVideoCall && CameraAvailable)
                    _videoRoomService.PluginReady(sender, e, false, videoModel, Caller, VideoRoomRoomId, IsVideoMuted);
                else
                    _videoRoomService.PluginReady(sender, e, false, videoModel, Caller, VideoRoomRoomId, true);
                break;
        }
    }

    /// <summary>
    /// Only logs the current WebRTC and video flags; no state changes here.
    /// </summary>
    private void _webSocketTransport_WEB_SOCKET_CONNECTED(object? sender, EventArgs e)
    {
        Log.Information($"Web Socket Connected Event Fired. WebRTC UP: {IsVideoWebRTCUp}, Is Video Call: {IsVideoCall}");
    }

    /// <summary>
    /// async void because it is an event handler. UpdateStatus sets the text on the UI thread.
    /// </summary>
    private async void _web_socket_transport_Janus_Server_Down(object? sender, Sharp.Janus.Client.ResponseRequest.JanusError e)
    {
        await UpdateStatus("Janus Server Down");
    }

    /// <summary>
    /// For a video call the camera list is refreshed first. That refresh can call VideoMute, which
    /// calls back into this method; the inner call skips the camera check because
    /// UpdatingCameraAvailability is still set.
    /// </summary>
    public async Task UpdateParticipantData(bool isVideo, bool isSharingScreen = false)
    {
        if (RoomResponse == null)
        {
            return;
        }
        if (RoomResponse.CallType == CallType.Video)
        {
            await UpdateCameraAvailability();
        }

        ParticipantDataPayload payLoad = new ParticipantDataPayload();
        payLoad.PublisherId = Caller;
        // Audio is the inverse of the mute flag, so a muted user sends Audio = false.
        payLoad.Audio = !IsAudioMuted;

        // When user does not attach camera, only audio is allowed.
        if (string.IsNullOrEmpty(SelectedCameraDevice))
        {
            // Example: with SelectedCameraDevice empty and isVideo true, Video is still false,
            // while screen_share still follows isSharingScreen.
            payLoad.Video = false;
            payLoad.screen_share = isSharingScreen;
        }
        else
        {
            payLoad.Video = isVideo;
            payLoad.screen_share = isSharingScreen;
        }

        // When the camera is in use and the screen is not shared, Video is always Off
        if (IsCameraInUse && !isSharingScreen)
        {
            payLoad.Video = false;
            // The argument has the same sense as in VideoMute, where it is !IsVideoMuted, so false
            // stops the published camera video.
            _videoRoomService.MutePubVideo(false);
        }

        // Identity is the user's display name taken from _userArg.
        UpdateParticipantDataRequest request = new UpdateParticipantDataRequest
        {
            RoomId = RoomResponse.RoomId,
            Identity = _userArg.pwaName,
            Payload = payLoad,
        };

        // Failures are logged and swallowed, so callers continue even when the server call throws.
        try
        {
            Log.Information($"Update Participant Data payload: {JsonConvert.SerializeObject(request)}");
            BaseResponse response = await _globalLordezoService.UpdateParticipantDataAsync(request);
            Log.Information($"Update Participant Data response: {JsonConvert.SerializeObject(response)}");
        }
        catch (Exception ex)
        {
            Log.Error($"There was an error updating participant data.", ex);
        }
    }

    /// <summary>
    /// Called for each decoded frame. Remote frames go to the tile with a matching PluginId. A
    /// frame that belongs to the selected participant replaces ScreenShareFeed instead of the tile
    /// image. A local null frame clears the publisher's image.
    /// </summary>
    public async Task UpdatePictureBox(RawImage rawImage, long pubId, long pluginId, bool isLocal)
    {
        if (!IsInACall)
        {
            return;
        }
        // The frame's buffer is its source's only during this callback, so it is converted here.
        Bitmap? bitmap = GetAvaloniaBitmap(rawImage, isLocal);
        // Only the finished bitmap crosses to the UI thread, so the conversion work stays off it.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The publisher image is cleared only for a local null frame. A remote null frame
            // still runs the tile lookup and writes a null bitmap.
            if (isLocal && rawImage == null)
            {
                _pubViewModel.RemoteVideo = null;
            }
            else
            {
                VideoViewModel? videoViewModel = VideoViewModels.FirstOrDefault(w => w.PluginId == pluginId);
                if (videoViewModel != null)
                {
                    if (isLocal)
                    {
                        // A local frame marks its tile as publishing, so the PublishingVideo check
                        // below lets it through.
                        videoViewModel.PublishingVideo = true;
                    }

                    // Matches by UserId or by WebUserId. The null checks stop a tile that has no
                    // id from matching a SelectedParticipant whose id is also null.
                    if ((videoViewModel.UserId != null && videoViewModel.UserId == SelectedParticipant?.UserId) || (videoViewModel.WebUserId != null && videoViewModel.WebUserId == SelectedParticipant?.WebUserId))
                    {
                        ScreenShareFeed = bitmap;
                    }
                    else
                    {
                        // A frame for a tile whose PublishingVideo is false is dropped.
                        if (videoViewModel.PublishingVideo) videoViewModel.RemoteVideo = bitmap;
                    }
                }
            }
        });
    }

    /// <summary>
    /// Returns null for a null frame, after the call has ended, or when conversion throws. The
    /// exception is logged and not rethrown, so a bad frame only yields a null image for that
    /// update.
    /// </summary>
    private Bitmap? GetAvaloniaBitmap(RawImage rawImage, bool flipVertically)
    {
        try
        {
            if (rawImage != null && !IsCallEnded)
            {
                RawImageExtension rawImageExtension = new RawImageExtension();
                // flipVertically applies only while the local screen share is off.
                if (IsLocalScreenShareOff) return rawImageExtension.ToAvaloniaBgr24BitmapUnsafe(rawImage, flipVertically);
                // Don't mutate if user actually shared the screen
                else return rawImageExtension.ToAvaloniaBgr24BitmapUnsafe(rawImage, false);
            }
            else
            {
                return null;
            }
        }
        catch (Exception ex)
        {
            Log.Information("Failed to process video frame: " + ex.ToString());
            return null;
        }
    }

    /// <summary>
    /// async void, so callers don't wait for the camera change. Every video flag is set on this
    /// view model, on the publisher and on each tile. With isRemote true the camera device is left
    /// alone; the screen-share path uses that value.
    /// </summary>
    public async void SwitchToVideoMode(bool isRemote)
    {
        IsVideoCall = true;

        if (RoomResponse != null) RoomResponse.CallType = CallType.Video;
        RequestedCallType = Models.CallTypeConstants.Video;
        _pubViewModel.IsAudioCall = false;
        _pubViewModel.IsVideoCall = true;

        // ToList iterates a copy, so changes to VideoViewModels during the loop cannot break the
        // enumeration.
        foreach (VideoViewModel vm in VideoViewModels.ToList())
        {
            vm.IsAudioCall = false;
            vm.IsVideoCall = true;
        }

        if (!isRemote) await _videoRoomService.ChangeVideoCameraDevice(SelectedCameraDevice);
        // The server call is not awaited.
        _globalLordezoService?.SwitchToVideoCallAsync(RoomResponse.RoomId);

        // Trigger relay and notify remote client.
        if (IsCallInitiatedByMe && IsAudioCall)
        {
            // Only the user who started the call sends the relay, and only while IsAudioCall is
            // set. The call request's first receiver payload is reused and rewritten with the
            // conversation reference and this user's name and avatar.
            CallMessageRequest requestMessage = GetCallMessageRequest(GroupIdForRelay, CallIncomingType.Outbox);

            // Update message request
            MessageData payload = requestMessage.Receivers[0].Payload;
            payload.ConversationRefId = GetParticipants().FirstOrDefault();
            // OrderId takes the creation time, so ordering follows creation.
            payload.OrderId = payload.CreateAt;
            payload.SenderAvatar = _userArg.pwaAvatarUrl;
            payload.SenderName = _userArg.pwaName;

            RelayMessage callRelayMessage = new RelayMessage
            {
                MessageId = payload.MessageId,
                MessageType = "OUTBOX",
                Payloads = new MessageData[] { payload },
                Priority = 9,
                Ttl = 30 * 1000,
                SenderId = _userArg.pwaUserId,
                Timestamp = payload.CreateAt,
                Receivers = GetParticipants().ToArray(),
                IgnorePublish = true
            };

            // The same JSON is published to both the upstream and the downstream relay topics.
            _globalMqtt.Publish(_relayTopicUpstream, callRelayMessage.ToJsonString());
            _globalMqtt.Publish(_relayTopicDownstream, callRelayMessage.ToJsonString());
        }
        else
        {
            // Covers every case outside the condition above, including calls started by the other
            // side.
            Log.Information("Already a video call");
        }
    }

    /// <summary>
    /// Does nothing until the audio WebRTC link is up, so a press made earlier changes nothing. The
    /// flipped value goes to the publisher tile and to the bridge.
    /// </summary>
    private async void AudioMute()
    {
        
        if (IsAudioWebRTCUp)
        {
            IsAudioMuted = !IsAudioMuted;
            _pubViewModel.IsAudioMuted = IsAudioMuted;
            _audioBridgeService.Mute(IsAudioMuted);
            // The current video and own screen-share state are sent again so the payload reflects
            // the new mute.
            await UpdateParticipantData(!IsVideoMuted, !IsLocalScreenShareOff);
        }
    }

    /// <summary>
    /// Builds a fresh SelectScreenWindowViewModel on each call and keeps it in
    /// _selectScreenWindowViewModel. The window is topmost except while a debugger is attached.
    /// </summary>
    private async Task ShowMonitorSelectionWindow()
    {
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            _selectScreenWindowViewModel = new SelectScreenWindowViewModel();
            _selectScreenWindowViewModel.SetDefaultScreen();
            var selectScreenWindow = new SelectScreenWindow
            {
                DataContext = _selectScreenWindowViewModel
            };
            _selectScreenWindowViewModel.Window = selectScreenWindow;
            if (Debugger.IsAttached)
            {
                selectScreenWindow.Topmost = false;
            }
            else
            {
                selectScreenWindow.Topmost = true;
            }

            // It is modal only when Window is visible, because Avalonia needs a shown owner for
            // ShowDialog. In that case this method's task completes only after the picker closes;
            // Show returns at once.
            if (Window.IsVisible)
            {
                selectScreenWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                await selectScreenWindow.ShowDialog(Window);
            }
            else
            {
                selectScreenWindow.Show();
            }
        });
    }
    /// <summary>
    /// Windows and Linux go straight to the picker. On macOS the picker appears only once
    /// screen-recording permission is granted. Other platforms get nothing.
    /// </summary>
    private async Task ShowScreenWindow()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            await ShowMonitorSelectionWindow();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Add permission checker and permission window for Mac OS
            ScreenRecordingPermissionChecker checker = new ScreenRecordingPermissionChecker();
            bool hasPermission = checker.HasScreenRecordingPermission();
            if (!hasPermission)
            {
                // Without permission, a background check runs against the first listed monitor and
                // the popup explaining how to grant access is shown.
                List<SIPSorceryMedia.FFmpeg.Monitor>? monitors = FFmpegMonitorManager.GetMonitorDevices();
                // This takes the first monitor. With none listed there is nothing to probe, so only
                // the popup is shown.
                SIPSorceryMedia.FFmpeg.Monitor? selectedMonitor = monitors?.FirstOrDefault();
                if (selectedMonitor == null)
                {
                    ShowMonitorPopup();
                    return;
                }

                // Define capture parameters for the selected monitor
                Rectangle captureBounds = selectedMonitor.Rect;
                captureBounds.Width = 1920; // Desired width
                captureBounds.Height = 1080; // Desired height
                captureBounds.X = selectedMonitor.Rect.X;
                captureBounds.Y = selectedMonitor.Rect.Y;

                var options = new Dictionary<string, string>
                {
                    {"vf", $"crop={captureBounds.Width.ToString()}:{captureBounds.Height.ToString()}:{captureBounds.X.ToString()}:{captureBounds.Y.ToString()}"}, // Crop video
                    {"video_size", captureBounds.Width.ToString()+"X"+captureBounds.Height.ToString()},
                    {"framerate", "10"}
                };
                // Not awaited. The check runs on the thread pool while the popup opens right away.
                Task.Run(() => Helper.CheckMonitorPermission(selectedMonitor.Path, options));
                ShowMonitorPopup();
            }
            else
            {
                await ShowMonitorSelectionWindow();
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            await ShowMonitorSelectionWindow();
        }
    }

    /// <summary>
    /// async void, so the caller goes on before the dialog closes. Only a true result acts, by
    /// handing the quoted settings URI to the macOS open command; false or null changes nothing.
    /// </summary>
    private async void ShowMonitorPopup()
    {
        var window = new CustomDialog();

        var viewModel = new CustomDialogViewModel(window);
        window.DataContext = viewModel;

        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var result = await window.ShowDialog<bool?>(Window);

        // Handle the result from the popup dialog
        if (result == true)
        {
            Process.Start("open", "\"x-apple.systempreferences:com.apple.preference.security?Privacy_ScreenCapture\"");
        }
    }

    /// <summary>
    /// Handles the screen chosen for sharing. Local state is switched to sharing first, and a voice
    /// call is moved to video mode. Then the stream source changes to that screen, the view is
    /// refreshed, the server gets Video=true and screen_share=true, and MutePubVideo(true) turns
    /// publishing on.
    /// </summary>
    public async void Receive(ScreenConfigMessage message)
    {
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            IsSharingScreen = true;
            IsVideoEnable = false;
            IsLocalScreenShareOff = false;
            IsVideoMuted = true;
            // Tile 0 is treated as the user's own tile throughout this file.
            VideoViewModels[0].IsScreenShare = true;
            VideoViewModels[0].IsVideoMuted = true;

            if (RoomResponse.CallType == CallType.Voice)
            {
                // SwitchToVideoMode is async void, so its work can overlap the steps that follow.
                SwitchToVideoMode(true);
            }

            await _videoRoomService.ShowScreenShare(message.Value.Screen.Name);
            await UpdateScreenShareView();
            await UpdateParticipantData(true, true);
            _videoRoomService.MutePubVideo(true);
        });
    }

    /// <summary>
    /// Works as a three-way toggle on one button: it returns to the user's own share view, stops
    /// the user's own share, or opens the picker, depending on IsSharingScreen and tile 0's
    /// IsScreenShare.
    /// </summary>
    private async Task ShowScreenShare()
    {
        
        // If you already shared your screen, but click the same button again, Change Skin to Screen Viewing Mode
        if (IsSharingScreen && !VideoViewModels[0].IsScreenShare)
        {
            IsLocalScreenShareOff = true;
            return;
        }

        // If you're in screen share mode and you unshare yourself
        if (IsSharingScreen && VideoViewModels[0].IsScreenShare)
        {
            IsVideoEnable = true;
            IsLocalScreenShareOff = true;
            VideoViewModels[0].IsScreenShare = false;
            VideoViewModels[0].PublishingVideo = false;

            // The outgoing track is moved off the screen, and the view is refreshed before any
            // other participant's share is looked for.
            await _videoRoomService.ChangeVideoSource();
            await UpdateScreenShareView();

            // If there are existing shared screens, automatically switch
            if (VideoViewModels.Any(vm => vm.UserId != _userArg.pwaUserId && vm.IsScreenShare))
            {
                VideoViewModel? sharedView = VideoViewModels.FirstOrDefault(vm => vm.UserId != _userArg.pwaUserId && vm.IsScreenShare);
                SelectedParticipant = sharedView; // this will update ScreenShareFeed
                await UpdateScreenShareView();
                // IsAllowedScreenShare is cleared once another participant's share takes over the
                // main view.
                IsAllowedScreenShare = false;
            }

            // Sends Video=false and screen_share=false, whatever the camera state was before the
            // share.
            await UpdateParticipantData(false, false);
            return;
        }

        // IsSharingScreen is False
        if (!IsSharingScreen)
        {
            // Only opens the picker. Sharing state is changed in Receive(ScreenConfigMessage), not
            // here.
            await ShowScreenWindow();
        }
    }

    /// <summary>
    /// In a voice call a press always turns video on and switches the call to video mode; in a
    /// video call it toggles. Both paths end by updating tile 0 and sending participant data.
    /// </summary>
    private async Task VideoMute()
    {
        // If you're in a voice call and you now want to turn on video, json config will be overridden
        // To prevent that, we explicitly set video mode here
        // Mute False means your video is open, Mute True means closed.
        if (RoomResponse.CallType == CallType.Voice)
        {
            IsVideoMuted = false;
            // Device lists are reloaded and selected before the switch, so
            // SwitchToVideoMode(false) opens the selected camera.
            InitDeviceList(true);
            SelectDevices();
            SwitchToVideoMode(false);
            VideoViewModels[0].IsVideoMuted = false;
        }
        else
        {
            IsVideoMuted = !IsVideoMuted;
            if (CameraAvailable)
            {
                // Each toggle made while a camera exists clears IsCameraInUse, so
                // UpdateParticipantData stops forcing Video off.
                IsCameraInUse = false;
            }
            Log.Information($"\nVideo Mute has been called with {IsVideoMuted}");

            // After a device change, the new camera is applied before the tile and participant
            // updates below.
            if (IsVideoDeviceChanged)
            {
                await _videoRoomService.ChangeVideoCameraDevice(SelectedCameraDevice);
                // Not awaited here, unlike the overload that takes a device name below.
                _videoRoomService.MutePubVideo(!IsVideoMuted);
                IsVideoDeviceChanged = false;
            }
            else
            {
                // When camera is turned on, we want to turn on the camera with default device
                await _videoRoomService.MutePubVideo(!IsVideoMuted, SelectedCameraDevice);
            }
        }
        // Example: an unmute sets IsVideoMuted to false, so tile 0 publishes and
        // UpdateParticipantData(true) is sent.
        VideoViewModels[0].PublishingVideo = !IsVideoMuted;
        VideoViewModels[0].IsVideoMuted = IsVideoMuted;
        await UpdateParticipantData(!IsVideoMuted);
    }

    /// <summary>
    /// Compares the current camera list with the last known state. It may pick a new camera or
    /// clear the selection, saves that choice to the device config, and mutes video when it was on.
    /// Overlapping calls return at once because of the UpdatingCameraAvailability flag.
    /// </summary>
    private async Task UpdateCameraAvailability()
    {
        if (UpdatingCameraAvailability)
        {
            return;
        }

        UpdatingCameraAvailability = true;

        List<Camera>? cameras = FFmpegCameraManager.GetCameraDevices();

        // A null list from the manager counts as no cameras.
        bool anyCameraAvaiable = cameras?.Any() ?? false;

        bool isSelectedCameraAvailable = cameras?.Any(c => c.Name.Equals(SelectedCameraDevice)) ?? false;
        
        bool saveToConfig = false;
        bool mutevideo = false;

        // Example: a camera was known and the list is now empty, so the selection is cleared,
        // saved, and video is muted if it was on.
        if (CameraAvailable && !anyCameraAvaiable)
        {
            // Camera was just disconnected
            mutevideo = true;
            SelectedCameraDevice = "";
            saveToConfig = true;
        }
        else if (!CameraAvailable &  isSelectedCameraAvailable)
        {
            // Option was selected
            mutevideo = true;
        }
        else if (anyCameraAvaiable && !isSelectedCameraAvailable)
        {
            // It was off before and camera has become available
            // Or the default camera has disappeared and a new one has become available
            mutevideo = true;
            // Example: selected camera "A" is gone and the list holds "B", so SelectedCameraDevice
            // becomes "B" and is saved.
            Camera selectedCamera = cameras.FirstOrDefault();
            SelectedCameraDevice = selectedCamera.Name;
            saveToConfig = true;
        }

        if (mutevideo)
        {
            // VideoMute toggles, so this check makes sure the toggle lands on muted.
            if (!IsVideoMuted && IsInACall)
            {
                await VideoMute();
            }
        }

        if (saveToConfig)
        {
            // Only the camera field changes. The audio names are copied from the saved config so
            // they are kept.
            Config config = ConfigLoader.LoadConfigFile();

            DeviceConfig deviceConfig = new DeviceConfig
            {
                AudioInputDeviceName = config.Device.AudioInputDeviceName,
                AudioOutputDeviceName = config.Device.AudioOutputDeviceName,
                VideoDeviceSourceName = SelectedCameraDevice
            };

            ConfigLoader.SaveDeviceConfiguration(deviceConfig);
        }

        // Updated only after the checks above, which depend on the previous value.
        CameraAvailable = anyCameraAvaiable;
        UpdatingCameraAvailability = false;

        // When no camera is left, the first participant-list entry is marked video-muted.
        if (!CameraAvailable)
        {
            if (ParticipantListModels.Count > 0)
            {
                ParticipantListModels[0].IsVideoMuted = true;
            }
            else
            {
                Log.Information("Camera unavailable but no participants in the list.", "UpdateCameraAvailability");
            }
        }
    }

    private async Task ShowConfigWindow()
    {
        // With video on in a video call, the video source is changed before the window opens.
        if (IsVideoCall && !IsVideoMuted)
        {
            await _videoRoomService.ChangeVideoSource();
        }
        // this method is invoked when user clicks setting button,
        // or middle of video call, when user changes device settings,
        // a new message will come and then it would call video room service change device method
        // but it shares same ViewModel as here, and thus keeps 
        // throwing "setting already opened" error message. Therefore
        // setting should always open a new ViewModel instance.
        if (SettingWindowViewModel.IsOpen)
        {
            // Returns while IsOpen is set. It is set to true at the end of the UI callback below.
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsShowingPopup = false;
            SettingWindowViewModel settingWindowViewModel = new SettingWindowViewModel
            {
                IsMainWindow = false
            };

            // The three handlers are attached to each new instance, so device changes made in that
            // window reach this call.
            settingWindowViewModel.CameraChangedEvent += ViewModel_CameraChangedEvent;
            settingWindowViewModel.AudioInputChangeEvent += ViewModel_AudioInputChangeEvent;
            settingWindowViewModel.AudioOutputChangeEvent += ViewModel_AudioOutputChangeEvent;
            _settingWindow = ShowSettingsWindow(settingWindowViewModel);
            if (Debugger.IsAttached)
            {
                _settingWindow.Topmost = false;
            }
            else
            {
                _settingWindow.Topmost = true;
            }

            if (Window.IsVisible)
            {
                _settingWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // ShowDialog is not awaited, so IsOpen is set right after the window opens rather
                // than when it closes.
                _settingWindow.ShowDialog(Window);
            }
            else
            {
                _settingWindow.Show();
            }

            SettingWindowViewModel.IsOpen = true;    
        });
    }

    /// <summary>
    /// SelectedCameraDevice is set first so that UpdateCameraAvailability checks the new name. The
    /// live camera is switched only in a video call with video on and the video link up.
    /// _settingWindow is cleared on every call.
    /// </summary>
    private async void ViewModel_CameraChangedEvent(object? sender, DeviceConfig e)
    {
        SelectedCameraDevice = e.VideoDeviceSourceName;

        await UpdateCameraAvailability();

        if (IsVideoCall && IsVideoWebRTCUp)
        {
            // This will update the single video streaming for now. (until multi video update is released)
            if (!IsVideoMuted && RoomResponse.CallType == CallType.Video)
            {
                Log.Information($"Video device (" + SelectedCameraDevice + ") change message has been received.");
                await _videoRoomService.ChangeVideoCameraDevice(SelectedCameraDevice);
                IsVideoDeviceChanged = false;
            }
        }

        _settingWindow = null;
    }

    /// <summary>
    /// Acts only when the name differs. The log runs before the assignment, so it records the
    /// previous name. The bridge is switched live only while audio is up; otherwise only the field
    /// changes.
    /// </summary>
    private void ViewModel_AudioOutputChangeEvent(object? sender, DeviceConfig e)
    {
        if (SelectedAudioOutputDevice != e.AudioOutputDeviceName)
        {
            Log.Information($"Audio Output Device (" + SelectedAudioOutputDevice + ") change message has been received.");
            SelectedAudioOutputDevice = e.AudioOutputDeviceName;
            if (IsAudioWebRTCUp) _audioBridgeService.ChangeAudioOutputDevice(SelectedAudioOutputDevice);
        }
    }

    /// <summary>
    /// Mirrors the output handler, for the input device.
    /// </summary>
    private void ViewModel_AudioInputChangeEvent(object? sender, DeviceConfig e)
    {
        if (SelectedAudioInputDevice != e.AudioInputDeviceName)
        {
            Log.Information($"Audio Input Device (" + SelectedAudioInputDevice + ") change message has been received.");
            SelectedAudioInputDevice = e.AudioInputDeviceName;
            if (IsAudioWebRTCUp) _audioBridgeService.ChangeAudioInputDevice(SelectedAudioInputDevice);
        }
    }

    private void ShowPopup()
    {
        IsShowingPopup = true;
        IsShowBanner = false;
    }

    /// <summary>
    /// These setters move their value onto the UI thread, so service callbacks from other threads
    /// can call them.
    /// </summary>
    public async Task UpdateCallTime(string time)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            CallTime = time;
        });
    }

    public async Task UpdateStatus(string statusMessage)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            StatusMessage = statusMessage;
        });
    }

    public async Task UpdateAudioWebRTCUp(bool isWebRTCUp)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsAudioWebRTCUp = isWebRTCUp;
        });
    }

    public async Task UpdateVideoWebRTCUp(bool isWebRTCUp)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsVideoWebRTCUp = isWebRTCUp;
        });
    }

    /// <summary>
    /// Talking events arrive by publisher id. A remote speaker gets a fresh LastTalkingTime in Unix
    /// seconds. If its tile is not already in GridParticipants and page 1 is shown, the tile is
    /// moved near the top. When the id is Caller, this view model's own indicator is updated too.
    /// </summary>
    public async Task UpdateAudioTalking(long pubId, bool isTalking)
    {
        VideoViewModel? model = VideoViewModels.FirstOrDefault(w => w.PublisherId == pubId);
        if (model != null)
        {
            await UpdateTalkingStatus(model, isTalking);

            // Update this only if it's not me AND it's talking
            if (model.IsNotSelf & isTalking)
            {
                model.LastTalkingTime = DateTimeOffset.Now.ToUnixTimeSeconds();

                if (!IsExistInParticipantList(model) && PaginationInfo.CurrentPageNumber == 1) await AddParticipantToTop(model);
            }
        }
        if (pubId == Caller)
        {
            await UpdateTalkingStatus(this, isTalking);
        }
    }

    /// <summary>
    /// Applies the mute flags from the given participant list. Entries with no tile matching their
    /// PublisherId are skipped, and IsTalking is reset on each matched tile.
    /// </summary>
    public void UpdateAudioMutedStatus(CSharp.WebRTC.Interfaces.Participant[] participants)
    {
        foreach (CSharp.WebRTC.Interfaces.Participant p in participants)
        {
            VideoViewModel? viewModel = VideoViewModels.FirstOrDefault(w => w.PublisherId == p.id);
            if (viewModel == null)
            {
                continue;
            }

            viewModel.IsAudioMuted = p.muted;
            viewModel.IsTalking = false;
        }
    }

    /// <summary>
    /// Maps mute and talking onto two flags: unmuted and talking sets IsTalking; unmuted and silent
    /// sets IsNotMutedNotTalking; muted clears both.
    /// </summary>
    private async Task UpdateTalkingStatus(IAudioStatus status, bool isTalking)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!status.IsAudioMuted & isTalking)
            {
                status.IsTalking = true;
                status.IsNotMutedNotTalking = false;
            }
            else if (!status.IsAudioMuted && !isTalking)
            {
                status.IsNotMutedNotTalking = true;
                status.IsTalking = false;
            }
            else if (status.IsAudioMuted)
            {
                status.IsNotMutedNotTalking = false;
                status.IsTalking = false;
            }
            else
            {
                status.IsNotMutedNotTalking = true;
                status.IsTalking = false;
            }
        });
    }

    /// <summary>
    /// Membership is tested with Contains on GridParticipants only.
    /// </summary>
    private bool IsExistInParticipantList(VideoViewModel r)
    {
        if (GridParticipants.Contains(r))
        {
            // exists in Participant List Grid, do not add
            return true;
        }
        return false;
    }

    /// <summary>
    /// Frees a slot by sending the least recent speaker to the end, then inserts r at that freed
    /// index and refreshes pagination. Example: [me, A(10), B(5), r(now)]: B is least recent at
    /// index 2 and moves to the end, giving [me, A, r, B] with r at index 2.
    /// </summary>
    private async Task AddParticipantToTop(VideoViewModel r)
    {
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            int idx = await RemoveLeastActiveParticipant();

            if (idx == 0)
            {
                idx = 1;
                // Push to second element (after me) if no one has earned to be on top
            }
            VideoViewModels.Remove(r);
            VideoViewModels.Insert(idx, r);
            await UpdatePaginationStatus(NavigationDirection.Refresh, null);  
        });
    }

    /// <summary>
    /// Keeps tile 0 in place and sorts the rest by LastTalkingTime, newest first. Collections with
    /// one tile or none are left as they are.
    /// </summary>
    public async Task RearrangeVideoViewModels()
    {
        if (VideoViewModels.Count <= 1)
            return;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            VideoViewModel firstTile = VideoViewModels[0];

            var viewModels = VideoViewModels
                .Skip(1)
                .OrderByDescending(vm => vm.LastTalkingTime)
                .ToList();

            VideoViewModels.Clear();
            VideoViewModels.Add(firstTile);
            VideoViewModels.AddRange(viewModels);
        });
    }

    // Move the least active speaker to the end of ViewModels
    // Then return its former index
    private async Task<int> RemoveLeastActiveParticipant()
    {
        // idx stays 0 when no tile qualifies, because only tile 0 exists or every other tile is a
        // screen share. The caller reads 0 as nothing moved.
        int idx = 0;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Starts at long.MaxValue so the first non-share candidate is taken. The strict
            // comparison keeps the lowest index among equal times.
            long? time = long.MaxValue;
            int viewModelCount = VideoViewModels.Count;

            for (int i = 1; i < viewModelCount; ++i)
            {
                VideoViewModel candidate = VideoViewModels[i];

                if ((time > candidate.LastTalkingTime) && (!candidate.IsScreenShare))
                {
                    time = candidate.LastTalkingTime;
                    idx = i;
                }
            }

            // idx refers to view model with the least LastTalkingTime value
            if (idx != 0)
            {
                VideoViewModel leastActive = VideoViewModels[idx];
                VideoViewModels.RemoveAt(idx);
                VideoViewModels.Add(leastActive);
            }
        });

        return idx;
    }

}
