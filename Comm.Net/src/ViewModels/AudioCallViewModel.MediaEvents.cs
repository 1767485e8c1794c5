/*
 * Reacts to call, device and media events for the audio/video call view model and sets up the
 * commands its view binds to. InitializeVariables clears the participant collections, creates
 * fresh MQTT, audio bridge and video room services and attaches the handlers below. Those handlers
 * flip shared flags such as IsAudioMediaUp, IsVideoMediaUp, IsInAudioRoom and IsCameraInUse, and
 * push participant data after each WebRTC connection comes up. Prepare needs a Window that has
 * grids named GridPanel and ShareGrid. It re-pages the participant layout whenever their bounds
 * change, and so do changes to VideoViewModels.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Lordezo.Wrapper.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CSharp.WebRTC.Interfaces;
using Sharp.Janus.Client.Plugins;
using System;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Models;
using ReactiveUI;
using MsBox.Avalonia;
using System.IO;
using System.Linq;
using AudioDevice;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Layout;
using Comm.Net.Models;
using Comm.Net.Services;
using Comm.Net.Utility;
using Avalonia.Input;
using Avalonia.Rendering;
using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Runtime.CompilerServices;
using Avalonia.Platform;
using System.Collections.Specialized;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using Avalonia.Controls.Primitives;
using Alpha.Logging;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.ApplicationLifetimes;
using Comm.Net.Configuration;
using Comm.Net.Messages;
using Comm.Net.Interfaces;
using Comm.Net.ViewModels;
using Lordezo.Wrapper;
using System.Diagnostics.Metrics;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using Extensions;
using Avalonia.VisualTree;
using System.Reactive;

namespace Comm.Net.ViewModels
{
    public partial class AudioCallViewModel : ViewModelBase, IAudioCall, IAudioStatus, IVideoCall, IDisposable, IRecipient<OpenSettingsMessage>, IRecipient<IncomingCallMessage>, IRecipient<ScreenConfigMessage>                                   
    {        

        /// <summary>
        /// Acts only when the event names the currently selected output device. Unplugged or
        /// NotPresent moves the bridge to the system default output, Active moves it back to the
        /// selected device, and other states are ignored. SelectedAudioOutputDevice itself is left
        /// unchanged, which is why the Active branch can route audio back once the device returns.
        /// </summary>
        private void HandleAudioOutputDeviceChange(DeviceInfoArgs e)
        {           
            if (StringMatcher.IsStringMatched(SelectedAudioOutputDevice, e.DeviceName))
            {               
                if (e.DeviceState is AudioDeviceState.NotPresent or AudioDeviceState.Unplugged)
                {                  
                    Log.Information("Selected Audio Output Device (" + e.DeviceName + ") has been unplugged.", "HandleAudioOutputDeviceChange");
                    // Null or empty means no default output is available, and the bridge then
                    // stays on its current device.
                    string? outputDevice = _deviceManager.GetDefaultAudioOutputDevice();
                    if (!string.IsNullOrEmpty(outputDevice))
                    {                       
                        Log.Information("New Default Audio Output Device: " + outputDevice, "HandleAudioOutputDeviceChange");
                        _audioBridgeService.ChangeAudioOutputDevice(outputDevice);                        
                    }
                }

                if (e.DeviceState == AudioDeviceState.Active)
                {                   
                    Log.Information("Selected Audio Output Device " + SelectedAudioOutputDevice + " is Active.", "HandleAudioOutputDeviceChange");
                    // Resolves the full list entry, because the event name and the selected name
                    // are only loosely matched.
                    string? outputDevice = GetOutputDeviceName();
                    if (outputDevice != null)
                    {                       
                        Log.Information("New Default Audio Output Device: " + outputDevice, "HandleAudioOutputDeviceChange");
                        _audioBridgeService.ChangeAudioOutputDevice(outputDevice);                        
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first entry of ListOfAudioOutputDevice that contains the selected name as a
        /// substring, or null if none does. For example, "Speakers" matches "Speakers (USB Audio)".
        /// string.Contains(string) is ordinal, so the match is case-sensitive.
        /// </summary>
        private string? GetOutputDeviceName()
        {                   
            var matchedOutputDevice = ListOfAudioOutputDevice.FirstOrDefault(s => s.Contains(SelectedAudioOutputDevice));
            if (matchedOutputDevice != null)            
                return matchedOutputDevice;
            else return null;
            
        }

        /// <summary>
        /// Builds every ReactiveUI command the call view binds to, replacing any commands from an
        /// earlier call. Commands made with CreateFromTask report CanExecute false while their task
        /// runs, so repeated clicks wait for the first run to finish.
        /// </summary>
        private void RegisterCommands()
        {
            MuteCommand = ReactiveCommand.Create(AudioMute);          
            VideoMuteCommand = ReactiveCommand.CreateFromTask(VideoMute);
            ScreenShareCommand = ReactiveCommand.CreateFromTask(ShowScreenShare);             
            ShowConfigCommand = ReactiveCommand.CreateFromTask(ShowConfigWindow);
            EndCallCommand = ReactiveCommand.CreateFromTask(CallRejected);            
            ShowPopupCommand = ReactiveCommand.Create(ShowPopup);

            // The banner and the popup are exclusive, so opening the banner closes the popup.
            ShowBannerCommand = ReactiveCommand.Create(() =>
            {
                IsShowBanner = true;
                IsShowingPopup = false;

            });
            CloseBannerCommand = ReactiveCommand.Create(() => { IsShowBanner = false; });

            // Opening the participant panel closes both the popup and the banner, so only one
            // overlay shows at a time.
            ShowParticipantsCommand = ReactiveCommand.Create(() =>
            {
                IsShowParticipants = true;
                IsShowingPopup = false;
                IsShowBanner = false;             
            });

            // Flips the participant panel but always closes the popup and banner, whichever way it
            // flips.
            ToggleParticipantsListCommand = ReactiveCommand.Create(() =>
            {
                IsShowParticipants = !IsShowParticipants;
                IsShowingPopup = false;
                IsShowBanner = false;                
            });

            CloseParticipantsCommand = ReactiveCommand.Create(() =>
            {
                IsShowParticipants = false;
            });

            // Does nothing when MeetingUrl is null or empty; otherwise copies it through the
            // clipboard of the window's top level.
            CopyUrlCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                if (!string.IsNullOrEmpty(MeetingUrl))
                {
                    await TopLevel.GetTopLevel(Window)?.Clipboard?.SetTextAsync(MeetingUrl);
                }
            });
            // A canExecute that is always true, so removal is never disabled by state.
            IObservable<bool> canExecute = Observable.Return(true);
            // Create<string, Task> makes the returned Task the command's result, so the command
            // counts as finished once the removal starts. Failures are caught and logged inside
            // the lambda instead of reaching ThrownExceptions.
            RemoveParticipantCommand = ReactiveCommand.Create<string, Task>(async userId => {

                try
                {
                    // Removes the user whose id is the command parameter from the room currently
                    // held in RoomResponse.
                    BaseResponse response = await _globalLordezoService?.RemoveParticipantAsync(RoomResponse.RoomId, userId);
                    Log.Information("Remove participant called: " + response.Message, "RegisterCommands");
                }
                catch (Exception ex)
                {
                    Log.Error("Error while removing participant: " + ex.Message, "RegisterCommands");
                }
            },canExecute
           );

            OpenCallInBrowserCommand = ReactiveCommand.Create(OpenCallInBrowser);

            // UseShellExecute lets the operating system open MeetingUrl with its default handler.
            // A failure is only logged.
            OpenInBrowserCommand = ReactiveCommand.Create(() =>
            {

                try
                {
                    Process p = new Process();
                    p.StartInfo.UseShellExecute = true;
                    p.StartInfo.FileName = MeetingUrl;
                    p.Start();
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message, "RegisterCommands");                    
                }               
            });

            // The three paging commands delegate to the navigation methods, which move through the
            // participant pages.
            HomePageCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await GoToHomePage();             
            });
            
            PreviousPageCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await GoToPreviousPage();
            });

            NextPageCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await GoToNextPage();
            });
        }
        /// <summary>
        /// Avalonia's GetObservable emits the current Bounds as soon as it is subscribed, so each
        /// grid is laid out once here and then again on every resize. FindControl yields nothing
        /// usable if the names are missing, so the view must define both grids before this runs.
        /// </summary>
        public void Prepare()
        {
            _participantPanel = Window.FindControl<Grid>("GridPanel");
            _shareGrid = Window.FindControl<Grid>("ShareGrid");
            
            _participantPanel.GetObservable(Visual.BoundsProperty).Subscribe(async _ => {
                await UpdateParticipantGrid();
            });
            
            _shareGrid.GetObservable(Visual.BoundsProperty).Subscribe(async @_ =>{
                await UpdateShareGrid();
            });         
        }

       
        /// <summary>
        /// Refresh re-pages the grid with the current sizes without moving to another page.
        /// </summary>
        public async Task UpdateParticipantGrid()
        {            
            await UpdatePaginationStatus(NavigationDirection.Refresh);             
        }

        /// <summary>
        /// Allows one screen-share row per 150 pixels of height, capped at the participant count.
        /// For example, a height of 620 gives 620 / 150 = 4.13, truncated to 4; with 3 participants
        /// the count becomes 3. Any height below 150 gives 0 rows.
        /// </summary>
        private async Task UpdateShareGrid()
        {
            Size currentSize = _shareGrid.Bounds.Size;
            ParticipantScreenShareGridRowCount = Math.Min((int)(currentSize.Height / 150), GridParticipants.Count);
            await UpdatePaginationStatus(NavigationDirection.Refresh);
        }

        /// <summary>
        /// Resets call state and creates new service instances, so every call starts with empty
        /// lists and its own MQTT, audio bridge and video room services. The collections are
        /// cleared before the services are created, so events from the new services land in empty
        /// lists. Handlers on any earlier instances are not detached here.
        /// </summary>
        private void InitializeVariables()
        {
            Title = "CommChat Calls";

            InitializeCallRelatedVariables();
            
            VideoViewModels.Clear();
            ParticipantListModels.Clear();
            GridParticipants.Clear();

            // ConnectToGlobalMQTT reads _mqttConfig, so this copy must be made before any
            // connection attempt.
            _mqttConfig = Globals.MqttConfiguration;

            _globalMqtt = new MqttService();
            _globalMqtt.RoomCreated += GlobalMqtt_RoomCreated;
            _globalMqtt.CallConnected += CallMqtt_CallConnected;
            _globalMqtt.CallEnded += CallMqtt_CallEnded;
            _globalMqtt.CallEndedByOthers += CallMqtt_CallEndedByOthers;
            _globalMqtt.GroupAvailable += CallMqtt_GroupAvailable;
            _globalMqtt.OwnerAudioPrefUpdated += CallMqtt_OwnerAudioPrefUpdated;
            _globalMqtt.SelfConnected += CallMqtt_SelfConnected;
            _globalMqtt.UserUpdated += CallMqtt_UserUpdated;
            _globalMqtt.LinkedMobileDeclined += _callMqtt_LinkedMobileDeclinedAsync;

            _audioBridgeService = new AudioBridgeService();
            _audioBridgeService.AUDIO_ROOM_JOINED_EVENT += _audioBridgeService_AUDIO_ROOM_JOINED_EVENT;
            _audioBridgeService.AUDIO_JOIN_SUCCESS_EVENT += _audioBridgeService_AUDIO_JOIN_SUCCESS_EVENT;
            _audioBridgeService.AUDIO_TALKING_EVENT += _audioBridgeService_AUDIO_TALKING_EVENT;
            _audioBridgeService.AUDIO_MUTED_EVENT += _audioBridgeService_AUDIO_MUTED_EVENT;
            _audioBridgeService.AUDIO_WEB_RTC_UP += _audioBridgeService_AUDIO_WEB_RTC_UP;
            _audioBridgeService.AUDIO_MEDIA_RECEIVING_STATUS += _audioBridgeService_AUDIO_MEDIA_RECEIVING_STATUS;
            _audioBridgeService.ON_AUDIO_SOURCE_ERROR += _audioBridgeService_ON_AUDIO_SOURCE_ERROR;
            _audioBridgeService.ON_AUDIO_SINK_ERROR += _audioBridgeService_ON_AUDIO_SINK_ERROR;

            _videoRoomService = new VideoRoomService();
            _videoRoomService.VIDEO_ROOM_JOINED_EVENT += _videoRoomService_VIDEO_ROOM_JOINED_EVENT;
            _videoRoomService.VIDEO_PARTICIPANT_UPDATE_LIST += _videoRoomService_VIDEO_PARTICIPANT_UPDATE_LIST;
            _videoRoomService.NEW_VIDEO_PUBLISHER += _videoRoomService_NEW_VIDEO_PUBLISHER;
            _videoRoomService.VIDEO_PUBLISHED_EVENT += _videoRoomService_VIDEO_PUBLISHED_EVENT;
            _videoRoomService.VIDEO_PLUGIN_DETACHED += _videoRoomService_VIDEO_PLUGIN_DETACHED;
            _videoRoomService.UPDATE_VIDEO_FRAME += _videoRoomService_UPDATE_VIDEO_FRAME;
            _videoRoomService.UNPUBLISH_EVENT += _videoRoomService_UNPUBLISH_EVENT;
            _videoRoomService.VIDEO_WEB_RTC_UP += _videoRoomService_VIDEO_WEB_RTC_UP;
            _videoRoomService.VIDEO_RECIEVING_STATUS += videoRoomService_VIDEO_RECIEVING_STATUS;
             _videoRoomService.CAMERA_IN_USE += _videoRoomService_CAMERA_IN_USE;
        }

        /// <summary>
        /// Skipped on macOS. Elsewhere it marks the camera as busy, forces video mute and pushes
        /// participant data with video off. IsCameraInUse is cleared again once our own video media
        /// starts arriving.
        /// </summary>
        private async void _videoRoomService_CAMERA_IN_USE(object? sender, EventArgs e)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Log.Information(SelectedCameraDevice + " is used by other application.", "_videoRoomService_CAMERA_IN_USE");
                IsCameraInUse = true;
                IsVideoMuted = true;
                await UpdateParticipantData(!IsVideoMuted);
            }
        }

        /// <summary>
        /// Events for plugin handles with no matching view model are ignored, and remote
        /// participants' status is only logged. For the local user's feed (PublisherId == Caller),
        /// receiving media marks video as up, tells the service media is ready and clears the
        /// camera-busy flag. Losing media only clears IsVideoMediaUp.
        /// </summary>
        private void videoRoomService_VIDEO_RECIEVING_STATUS(object? sender, VideoRoomEventMessage e)
        {
            var matchedVideoViewModel = VideoViewModels.FirstOrDefault(w => w.PluginId == e.sender);
            if (matchedVideoViewModel != null)
            {
                var msg = $"{e.type.ToUpper()} media receiving is {e.receiving} for {matchedVideoViewModel.UserName}.";
                Log.Information(msg, "videoRoomService_VIDEO_RECIEVING_STATUS");

                if (matchedVideoViewModel.PublisherId == Caller)
                {
                    if (e.receiving)
                    {
                        
                        IsVideoMediaUp = true;
                        _videoRoomService.VideoMediaReady();                        
                        IsCameraInUse = false;
                    }
                    else
                    {
                        IsVideoMediaUp = false;
                    }
                }              
            }
        }
            
        /// <summary>
        /// Runs only for the local publisher's handle. It marks WebRTC up, publishes participant
        /// data, starts the camera only for an unmuted video call, and then re-pages the grid.
        /// </summary>
        private async void _videoRoomService_VIDEO_WEB_RTC_UP(object? sender, WebRTCUp e)
        {
            if (IsPublisher(e.PlugId))
            {
                await UpdateVideoWebRTCUp(true);
                await UpdateParticipantData(!IsVideoMuted);
                if (!IsVideoMuted && RequestedCallType == CallTypeConstants.Video)
                {
                    await _videoRoomService.StartVideoSource();
                }
                await UpdateParticipantGrid();
            }
        }

        /// <summary>
        /// Finds the view model by plugin handle id and returns true only when it belongs to
        /// Caller. Unknown handles return false without logging.
        /// </summary>
        private bool IsPublisher(long plugInId)
        {
            var matchedVideoViewModel = VideoViewModels.FirstOrDefault(w => w.PluginId == plugInId);
            if (matchedVideoViewModel == null) return false;

            Log.Information("Video Room WebRTC of " + matchedVideoViewModel.UserName + " is Up.", "IsPublisher");           
            if (matchedVideoViewModel.PublisherId == Caller)
                return true;
            else return false;            
        }
        /// <summary>
        /// An unpublish clears the picture box using a null image, zero ids and the local flag.
        /// </summary>
        private async void _videoRoomService_UNPUBLISH_EVENT(object? sender, VideoRoomEventMessage e)
        {
            await UpdatePictureBox(null,0,0,true);
        }

        /// <summary>
        /// Hands each decoded frame to the picture box together with the ids of its publisher and
        /// plugin handle.
        /// </summary>
        private async void _videoRoomService_UPDATE_VIDEO_FRAME(object? sender, UpdateVideoFrameEventArgs e)
        {
            await UpdatePictureBox(e.RawImage,e.PublisherId, e.PluginId, e.IsLocal);
        }

        /// <summary>
        /// Keeps the participant's view model but drops its handle id and marks it unsubscribed, so
        /// its state matches the detached plugin.
        /// </summary>
        private void _videoRoomService_VIDEO_PLUGIN_DETACHED(object? sender, VideoRoomEventMessage e)
        {
            var matchedVideoViewModel = VideoViewModels.FirstOrDefault(w => w.PluginId == e.sender);
            if (matchedVideoViewModel != null)
            {
                Log.Information("\nCleaning up after receiving Plugin Detached event.", "_videoRoomService_VIDEO_PLUGIN_DETACHED");
                matchedVideoViewModel.PluginId = null;
                matchedVideoViewModel.IsSubscribed = false;
            }            
        }

        private void _videoRoomService_VIDEO_PUBLISHED_EVENT(object? sender, VideoRoomEventMessage e)
        {
            IsVideoOfferSend = true;
        }      

        /// <summary>
        /// A single new publisher is subscribed on its own, while the list event below subscribes a
        /// whole participant list.
        /// </summary>
        private void _videoRoomService_NEW_VIDEO_PUBLISHER(object? sender, NewPublisher e)
        {
            Log.Information("New Publisher Event has been Fired.", "_videoRoomService_NEW_VIDEO_PUBLISHER");
            SubscribeNewParticipant(e);
        }

        private void _videoRoomService_VIDEO_PARTICIPANT_UPDATE_LIST(object? sender, UpdateParticipantListEventArgs e)
        {
            Log.Information("Update Participant List Event has been Fired.", "_videoRoomService_VIDEO_PARTICIPANT_UPDATE_LIST");
            SubscribeVideoFromParticipantList(e.Participants);
        }

        /// <summary>
        /// Ignores join events whose publisher id matches no view model. The else binds to the
        /// inner if (IsVideoMuted). So a muted video call, an incoming video call and an audio call
        /// all send a video source offer. Only an outgoing, unmuted video call publishes the
        /// caller's camera with the selected device. Other call types do nothing.
        /// </summary>
        private async void _videoRoomService_VIDEO_ROOM_JOINED_EVENT(object? sender, VideoRoomEventMessage e)
        {
            var user = VideoViewModels.FirstOrDefault(w => w.PublisherId == e.plugindata.data.id);
            if (user == null) return;

            IsInVideoRoom = true;
            Log.Information($"Publisher - {user.UserName} has been joined in Video Room - {e.plugindata.data.room}", "_videoRoomService_VIDEO_ROOM_JOINED_EVENT");
            
            if (RequestedCallType == CallTypeConstants.Video)          
                if(IsVideoMuted) await _videoRoomService.SendVideoSourceOffer();               
                else
                {
                    var callerViewModel = VideoViewModels.FirstOrDefault(w => w.PublisherId == Caller);
                    if (CallDirection == (int)CallDirectionEnum.Incoming) await _videoRoomService.SendVideoSourceOffer();
                    else await _videoRoomService.PublishVideo(callerViewModel, SelectedCameraDevice);
                }            

            if (RequestedCallType == CallTypeConstants.Audio)
                await _videoRoomService.SendVideoSourceOffer();
            
        }
        /// <summary>
        /// Ensures that the ringtone stop and the duration timer happen once per call, on the first
        /// incoming media of an incoming call.
        /// </summary>
        bool IsInCall { get; set; }
        /// <summary>
        /// Receiving media marks audio as up and notifies the bridge; losing it only clears
        /// IsAudioMediaUp and logs.
        /// </summary>
        private async void _audioBridgeService_AUDIO_MEDIA_RECEIVING_STATUS(object? sender, AudioBridgeEventMessage e)
        {
            string msg = string.Empty;
            if (e.receiving == true)
            {
                IsAudioMediaUp = true;
                _audioBridgeService.IsMediaReady();
                msg = e.type.ToUpper() + " media is on.";
                Log.Information(msg, "_audioBridgeService_AUDIO_MEDIA_RECEIVING_STATUS");
                // For outgoing calls, this handler does not stop the ringtone or start the timer.
                if (CallDirection == (int)CallDirectionEnum.Incoming)
                {
                    if (!IsInCall)
                    {
                        IsInCall = true;
                        StopRingtoneTimer();
                        await StartCallDurationCalculator();
                    }
                }
                
            }
            else
            {
                IsAudioMediaUp = false;
                msg = e.type.ToUpper() + " media is off.";
                Log.Information(msg, "_audioBridgeService_AUDIO_MEDIA_RECEIVING_STATUS");
            }
        }

        /// <summary>
        /// Marks audio WebRTC up, pushes participant data and reports "Connected" over MQTT for the
        /// current room. A mute already set on IsAudioMuted is then sent to the bridge, now that
        /// the connection exists.
        /// </summary>
        private async void _audioBridgeService_AUDIO_WEB_RTC_UP(object? sender, JoinEventArgs e)
        {
            Log.Information("Audio Bridge WebRTC is Up.", "_audioBridgeService_AUDIO_WEB_RTC_UP");
            await UpdateAudioWebRTCUp(true);
            await UpdateParticipantData(!IsVideoMuted);
            await UpdateStatusViaMQTT("Connected",RoomResponse.RoomId);
            if (IsAudioMuted)
                _audioBridgeService.Mute(IsAudioMuted);
        }

        /// <summary>
        /// Passes the bridge's list of participants to UpdateAudioMutedStatus so their mute state
        /// is refreshed.
        /// </summary>
        private void _audioBridgeService_AUDIO_MUTED_EVENT(object? sender, AudioBridgeMutedEventMessage e)
        {
            UpdateAudioMutedStatus(e.participants);
        }

        /// <summary>
        /// Forwards each talking change with its publisher id so that participant's speaking state
        /// is updated.
        /// </summary>
        private async void _audioBridgeService_AUDIO_TALKING_EVENT(object? sender, AudioBridgeTalkingEventMessage e)
        {
            await UpdateAudioTalking(e.PublisherId, e.IsTalking);            
        }

        /// <summary>
        /// The audio offer counts as sent once the bridge reports a successful join.
        /// </summary>
        private void _audioBridgeService_AUDIO_JOIN_SUCCESS_EVENT(object? sender, AudioBridgeEventMessage e)
        {
            IsAudioOfferSend = true;
        }

        /// <summary>
        /// The offer can only be sent after the room join, and it uses the currently selected input
        /// and output devices.
        /// </summary>
        private async void _audioBridgeService_AUDIO_ROOM_JOINED_EVENT(object? sender, AudioBridgeEventMessage e)
        {
            IsInAudioRoom = true;
            Log.Information($"{e.plugindata.data.id} has been joined in Audio Room - {e.plugindata.data.room}", "_audioBridgeService_AUDIO_ROOM_JOINED_EVENT");            
            await _audioBridgeService.SendOffer(SelectedAudioInputDevice, SelectedAudioOutputDevice);
        }

        /// <summary>
        /// Sink errors concern the output device, so isSourceError is false.
        /// </summary>
        private void _audioBridgeService_ON_AUDIO_SINK_ERROR(object? sender, AudioErrorEventMessage e)
        {            
            AudioDeviceError(e, false);
        }

        /// <summary>
        /// Source errors concern the input device, so isSourceError is true.
        /// </summary>
        private void _audioBridgeService_ON_AUDIO_SOURCE_ERROR(object? sender, AudioErrorEventMessage e)
        {            
            AudioDeviceError(e, true);            
        }

        /// <summary>
        /// Does nothing on Windows. Elsewhere the dialog is posted to the UI thread, because
        /// Avalonia windows must be created there. It offers to restart or to keep going with the
        /// replacement device the event reports.
        /// </summary>
        private void AudioDeviceError(AudioErrorEventMessage e, bool isSourceError)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Dispatcher.UIThread.Post(async () =>
                {
                    string message = $"Unable to access **{e.ErrorDeviceName}**. Please restart the app and try rejoining the call again or Continue with **{e.NewDeviceName}**.";

                    var messageBoxCustomParams = new MsBox.Avalonia.Dto.MessageBoxCustomParams
                    {
                        ButtonDefinitions = new List<ButtonDefinition>
                        {
                            new ButtonDefinition { Name = "Restart" },
                            new ButtonDefinition { Name = "Continue"}
                        },
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        ShowInCenter = true,
                        CanResize = false,
                        CloseOnClickAway = false,
                        ContentTitle = "Error",
                        ContentMessage = message,
                        Markdown = true,
                        Width = 500,
                        Topmost = true
                    };

                    IMsBox<string> box = MessageBoxManager.GetMessageBoxCustom(messageBoxCustomParams);
                    string? choice = string.Empty;

                    // Uses the settings window as owner when one exists, otherwise the main call
                    // window.
                    if (_settingWindow != null)
                        choice = await box.ShowWindowDialogAsync(_settingWindow);
                    else choice = await box.ShowWindowDialogAsync(Window);

                    // An empty choice, such as a dialog closed without a button, leaves everything
                    // as it is. A choice starting with "Restart" closes an open settings window
                    // first and then shuts down.
                    if (string.IsNullOrEmpty(choice)) return;
                    else if (choice.StartsWith("Restart"))
                    {                        
                        if (SettingWindowViewModel.IsOpen)
                            _settingWindow.Close();
                        TryShutdown(113);
                    }
                    else
                    {
                        // Continue moves the matching selection to the replacement device and
                        // saves it.
                        if (isSourceError)
                            SelectedAudioInputDevice = e.NewDeviceName;
                        else SelectedAudioOutputDevice = e.NewDeviceName;

                        UpdateDeviceConfig();
                    }
                });
            }
        }

        /// <summary>
        /// Saves all three device selections together, so changing one rewrites the others with
        /// their current values.
        /// </summary>
        private void UpdateDeviceConfig()
        {
            DeviceConfig deviceConfig = new DeviceConfig
            {
                AudioInputDeviceName = SelectedAudioInputDevice,
                AudioOutputDeviceName = SelectedAudioOutputDevice,
                VideoDeviceSourceName = SelectedCameraDevice,
            };
            ConfigLoader.SaveDeviceConfiguration(deviceConfig);
        }

        /// <summary>
        /// Builds the client configuration from _mqttConfig with a fixed 10-second keep-alive,
        /// IsTcp false and _callEventTopic as the topic prefix. The user and link ids from _userArg
        /// are set on the service before connecting.
        /// </summary>
        private async Task ConnectToGlobalMQTT(MqttService mqtt, string serviceName, bool isPersistence)
        {
            MQTT.Client.MqttConfiguration config = new MQTT.Client.MqttConfiguration
            {
                Url = _mqttConfig.Url,
                ServerPath = _mqttConfig.ServerPath,
                Port = _mqttConfig.Port,
                MqttClient = _mqttConfig.MqttClient,
                User = _mqttConfig.User,
                Password = _mqttConfig.Password,
                BrokerKeepAlivePeriod = 10,
                Ssl = _mqttConfig.Ssl,
                IsTcp = false,
                TopicPrefix = _callEventTopic
            };
            mqtt.UserId = _userArg.pwaUserId;
            mqtt.PwaLinkId = _userArg.pwaLinkId;
            await mqtt.ConnectToMqtt(config, serviceName, MqttService.ServiceType.Default, isPersistence);
        }

        /// <summary>
        /// When the linked mobile declines the call, the incoming-call view is closed.
        /// </summary>
        private async void _callMqtt_LinkedMobileDeclinedAsync(object? sender, EventArgs e)
        {
            await CloseIncomingView();
        }

        /// <summary>
        /// Replaces RoomResponse with one built from the MQTT status. Only a call_type of exactly
        /// "audio" gives an audio call with video muted; any other value, null included, gives an
        /// unmuted video call. UpdateRoomId runs after every field has been copied.
        /// </summary>
        private void GetRoomResponse(MqttStatus mqttStatus)
        {            
            RoomResponse = new CreateRoomResponse();                       
            if (mqttStatus.call_type == "audio")
            {
                RoomResponse.CallType = CallType.Audio;
                RequestedCallType = CallTypeConstants.Audio;
                IsVideoCall = false;
                IsAudioCall = true;
                IsVideoMuted = true;
            }
            else
            {                
                RoomResponse.CallType = CallType.Video;
                RequestedCallType = CallTypeConstants.Video;
                IsVideoCall = true;
                IsAudioCall = false;
                IsVideoMuted = false;
            }

            RoomResponse.Plugins = mqttStatus.plugins;
            RoomResponse.InitialRoom = mqttStatus.initial_room_id;
            RoomResponse.RoomId = mqttStatus.room_id;
            RoomResponse.Status = mqttStatus.status;
            RoomResponse.AlwaysOn = mqttStatus.always_on;
            RoomResponse.WebPassword = mqttStatus.web_password;
            RoomResponse.RoomType = mqttStatus.room_type;
            RoomResponse.GroupId = mqttStatus.group_id;
            RoomResponse.IsShareable = mqttStatus.is_shareable;

            UpdateRoomId();
        }

        /// <summary>
        /// Any add, remove or reset of VideoViewModels re-pages the grid in place.
        /// </summary>
        private async void VideoViewModels_CollectionChanged(object? _, NotifyCollectionChangedEventArgs eventArgs)
        {
            await UpdatePaginationStatus(NavigationDirection.Refresh);
        }
    }
}
