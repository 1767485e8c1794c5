/*
 * Keeps the call's participant roster and the call setup around it in step. Participants arrive as
 * VideoViewModel entries, from the parsed launch arguments or from participant updates. They are
 * added to VideoViewModels on the UI thread, copied into the sorted ParticipantListModels, and
 * used to decide when to subscribe to a participant's video through the video room service. Audio
 * and camera devices are chosen by matching the loaded config against the enumerated device lists.
 * ParseArguments fills _userArg and the MQTT topics, which later steps read. The Lordezo service
 * sends the outgoing call signal and fetches the access key that InitJanus needs; Janus session
 * creation then starts audio and video.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Avalonia.Threading;
using MQTTnet;
using SIPSorceryMedia.Abstractions;
using Sharp.Janus.Client;
using System.Collections.Generic;
using System.IO;
using Alpha.Logging;
using Avalonia;
using Avalonia.Input;
using Lordezo.Wrapper;
using Lordezo.Wrapper.Services;
using Lordezo.Wrapper.Models;
using Comm.Net.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Reactive;
using Avalonia.Controls;
using Comm.Net.Interfaces;
using Comm.Net.Messages;
using CSharp.WebRTC.FFmpeg.CrossPlatform.Integration;
using Comm.Net.Relay;
using CSharp.WebRTC.Interfaces;
using Sharp.Janus.Client.ResponseRequest;
using Sharp.Janus.Client.Transports;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Text.Json;
using System.Threading;
using Avalonia.Controls.Shapes;
using Comm.Net.Configuration;
using Comm.Net.Models;
using Comm.Net.Utility;
using DynamicData;
using Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Path = System.IO.Path;
using ReactiveUI;
using SIPSorceryMedia.FFmpeg;
using SIPSorceryMedia.SDL2;
using Log = Alpha.Logging.Log;
using Participant = Comm.Net.Models.Participant;

namespace Comm.Net.ViewModels;

public partial class AudioCallViewModel : ViewModelBase, IVideoCall, IAudioCall, IAudioStatus, IDisposable,
    IRecipient<OpenSettingsMessage>, IRecipient<IncomingCallMessage>, IRecipient<ScreenConfigMessage>
{
    private void GridParticipants_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Only logs the change action; the grid itself is not touched here.
        Log.Information($"Participant view grid updated, action: {e.Action}");
    }

    /// <summary>
    /// Inits the device list.
    /// </summary>
    /// <param name="isVideoCall">if set to <c>true</c> the cameras are listed too.</param>
    private void InitDeviceList(bool isVideoCall = false)
    {
        // Cameras are enumerated only for video calls; otherwise _cameras keeps whatever it held,
        // and SelectCamera returns an empty string when it is null.
        if (isVideoCall)
        {
            _cameras = FFmpegCameraManager.GetCameraDevices();
            if (_cameras != null)
            {
                // Only the camera names are exposed to the view; the full device objects stay in
                // _cameras for SelectCamera.
                ListOfCameraDevice = _cameras.Select(s => s.Name).ToList();
                Log.Information($"List of Camera: {string.Join(", ", ListOfCameraDevice)}");
            }
        }

        // Audio devices are enumerated for every call type, because SelectAudioInputDevice and
        // SelectAudioOutputDevice match config names against these lists.
        ListOfAudioInputDevice = SIPSorceryMedia.SDL2.SDL2Helper.GetAudioRecordingDevices();
        ListOfAudioOutputDevice = SIPSorceryMedia.SDL2.SDL2Helper.GetAudioPlaybackDevices();
    }
    
    /// <summary>
    /// async void, so callers cannot await it or see its failures; a parse error is logged and
    /// shown as a status instead.
    /// </summary>
    private async void ParseArguments(string[] args)
    {
        try
        {
            _userArg = ArgumentParser.ParseArguments(args);
            MyProfileUrl = _userArg.pwaAvatarUrl;
            // Topics are the prefix, "/0/", an id and a suffix. For example, prefix "p" and user
            // id "u1" give "p/0/u1/call_events". The two relay topics use the link id, not the
            // user id.
            _callEventTopic = _mqttConfig.TopicPrefix + "/0/" + _userArg.pwaUserId + "/call_events";
            _relayTopicUpstream = _mqttConfig.TopicPrefix + "/0/" + _userArg.pwaLinkId + "/relay/upstream";
            _relayTopicDownstream = _mqttConfig.TopicPrefix + "/0/" + _userArg.pwaLinkId + "/relay/downstream";
        }
        catch (Exception e)
        {
            Log.Error("Error in Parsing Arguments." + e.Message);
            // After a failed parse the topics and avatar URL are not set, and later code that
            // reads _userArg relies on a value being there.
            await UpdateStatus("Wrong Arguments");
        }
    }

    private void InitPublisherViewModel(string status)
    {
        // A fresh random publisher id is drawn on each init; subscription code compares ids
        // against Caller to skip the user's own feed.
        Caller = _random.Next16DigitLong();
       
        _pubViewModel = null;
        // The publisher view is kept in its own field rather than in VideoViewModels, so roster
        // updates for the own user id reach it through separate code paths.
        _pubViewModel = new VideoViewModel
        {
            LinkId = _userArg.pwaLinkId,
            UserId = _userArg.pwaUserId,
            AvatarUrl = _userArg.pwaAvatarUrl,
            UserName = _userArg.pwaName,
            Status = status,
            IsPublisher = true,
            PublisherId = Caller,
            IsVideoCall = IsVideoCall,
            IsAudioCall = IsAudioCall,
        };
    }


    private void AddToCollection(int sequnce, string linkId, string userId, string userName, string avatarUrl,
        long? pubId, string status, bool isPublisher, bool audio = true, bool screenShare = false,
        string deviceType = null, string webUserId = null)
    {
        // Status falls back to an empty string, but OriginalStatus keeps the raw value, and
        // CreatePlugin4NewParticipant and RemoveParticipantFromGridAsync test it for exactly
        // "Connected". IsAudioMuted is the inverse of the audio flag.
        var r = new VideoViewModel
        {
            LinkId = linkId,
            UserId = userId,
            AvatarUrl = avatarUrl,
            UserName = userName,
            WebUserId = webUserId,
            Status = status ?? String.Empty,
            OriginalStatus = status,
            IsPublisher = isPublisher,
            IsVideoCall = IsVideoCall,
            IsAudioCall = IsAudioCall,
            PublisherId = pubId,
            DeviceType = DeviceTypeHelper.GetDeviceType(deviceType),
            IsNotSelf = userId != _userArg.pwaUserId,
            IsAudioMuted = !audio,
            IsScreenShare = screenShare,
            Sequence = sequnce,
        };
        // Despite its name this returns void; the actual insert is queued to the UI thread.
        AddToObservableCollectionAsync(r);

    }

    private void AddToObservableCollectionAsync(VideoViewModel r)
    {
        try
        {
            // Post queues the work and returns at once, so the count check below can run before
            // this entry is added.
            Dispatcher.UIThread.Post(async void () =>
            {
                // Duplicates are detected by LinkId. Entries with the own user id are never
                // treated as duplicates, so several own-device entries can coexist.
                if (IsUserExist(r)) return;
                // Outside a call the new entry is dropped, not stored for later.
                if (IsInACall)
                {
                    if (r.AvatarUrl != null)
                    {
                        _profilePictureDownloadService.Download(r, r.AvatarUrl);
                    }

                    VideoViewModels.Add(r);
                    await ReOrderParticipantList();
                    await UpdateParticipantGrid();
                }
            });
            

            if (VideoViewModels.Count > 1)
            {
                if (_pubViewModel != null)
                {
                    // The join sound plays only when no sound is already playing and the publisher
                    // status is empty, which UpdateStatusViaMQTT sets on "Connected". A null
                    // status throws here and is logged by the catch below.
                    if (!RingtonePlayer.Instance.IsPlaying && _pubViewModel.Status.ToLower() == "")
                    {
                        RingtonePlayer.Instance.PlayAsync("user_joined.wav", SelectedAudioOutputDevice);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.Information(e.Message);
        }
    }

    /// <summary>
    /// Keeps the first entry in place and sorts the rest by UserName with the default string
    /// comparer. For example, [Me, Zoe, Adam] becomes [Me, Adam, Zoe]. The sorted copy is built on
    /// the calling thread; only the swap into ParticipantListModels runs on the UI thread.
    /// </summary>
    public async Task ReOrderParticipantList()
    {
        if (VideoViewModels.Count > 0)
        {
            var sortedParticipantList = new ObservableCollection<VideoViewModel>();
            var firstElement = VideoViewModels[0];
            
            sortedParticipantList.AddRange(VideoViewModels);
            var sortedList = sortedParticipantList.Skip(1).OrderBy(vm => vm.UserName).ToList();
            Log.Information($"sortedList {sortedList.Count}");
            sortedParticipantList.Clear();
            sortedParticipantList.Add(firstElement);
            sortedParticipantList.AddRange(sortedList);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Clear followed by AddRange replaces the whole list, so bound views see a reset
                // and then the new items rather than per-item moves.
                ParticipantListModels.Clear();
                ParticipantListModels.AddRange(sortedParticipantList.ToList());
            });
        }
    }


    /// <summary>
    /// async void; a failure to open the meeting URL is logged and turned into a user message
    /// instead of propagating.
    /// </summary>
    private async void OpenCallInBrowser()
    {
        try
        {
            Utility.Utility.OpenUrl(MeetingUrl);
        }
        catch (Exception e)
        {
            Log.Error("There was an error opening the call in a external browser", e);
         
            await ShowMessage("You are not connected yet. Please try again later.");
        }
    }

    /// <summary>
    /// Returns true when another entry already has this LinkId; an entry for the own user id always
    /// returns false.
    /// </summary>
    private bool IsUserExist(VideoViewModel r)
    {
        if (r.UserId == _userArg.pwaUserId)
        {
            return false;
        }

        var foundUser = VideoViewModels.FirstOrDefault(d => d.LinkId == r.LinkId);
        return foundUser != null;
    }

    private bool IsMyMobile(VideoViewModel r)
    {
        // Matches the user's own non-web entry while it is still Waiting or Ringing, compared
        // case-insensitively. A null Status would throw.
        return r.UserId == _userArg.pwaUserId && r.WebUserId == null &&
               (r.Status.ToLower() == "Waiting".ToLower() || r.Status.ToLower() == "Ringing".ToLower());
    }

    /// <summary>
    /// Updates the name of the user.
    /// </summary>
    /// <param name="p">The p.</param>
    public async Task UpdateUserDetails(Participant p)
    {
        // Updates are ignored until a room exists. The status text is normalised by
        // GetStatusInProperCase before any comparison below.
        if (RoomResponse == null) return;
        var status = Utility.Utility.GetStatusInProperCase(p.status);
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try
            {
                // The own user's status is mirrored onto the publisher view except for Connected,
                // which UpdateStatusViaMQTT handles by clearing it. A null _pubViewModel throws
                // here and is logged by the catch.
                if (p.user_id == _userArg.pwaUserId && status.ToLower() != "Connected".ToLower())
                {
                    Log.Information("Updating _pubViewModel Status:" + status + " Duration: " + p.duration);
                    _pubViewModel.Status = status;
                    _pubViewModel.StartTimer(p.duration);
                }
                
                // A participant without web_user_id is matched by user id against every non-web
                // entry, so several entries can be updated. A web participant is matched by web
                // user id, and only the first match is updated.
                if (p.web_user_id == null)
                {
                    Log.Information("Trying to updating UserName with user details. User Status: " + status);
                     
                    foreach (var vm in VideoViewModels)
                    {
                        if (vm.WebUserId == null)
                        {
                            if (vm.UserId == p.user_id)
                            {
                                Log.Information(
                                    $"Updating UserId: {vm.UserId}, Status: {status}, UserName: {vm.UserName}, Duration: {p.duration}.");
                                vm.StartTimer(p.duration);
                                vm.DeviceType = DeviceTypeHelper.GetDeviceType(p.device_type);
                                vm.IsNotSelf = vm.UserId != _userArg.pwaUserId;
                                vm.Status = status;

                                // The own user's other devices get their status and timer updated
                                // but are never subscribed to.
                                if (p.user_id != _userArg.pwaUserId)
                                {
                                    if (!IsDisconnected(status))
                                    {
                                        Log.Information($"Status of {vm.UserName} is: {status}");
                                        // Status alone does not start a subscription:
                                        // CreatePlugin4NewParticipant gates on OriginalStatus,
                                        // which this method does not change.
                                        CreatePlugin4NewParticipant(vm);
                                    }
                                }


                                if (!string.IsNullOrEmpty(p.avatar))
                                {
                                    _profilePictureDownloadService.Download(vm, p.avatar);
                                }
                            }
                        }
                    }
                }
                else
                {
                    Log.Information("Trying to updating UserName with web user details. User Status: " + status);
                    var vm = VideoViewModels.FirstOrDefault(s => s.WebUserId == p.web_user_id);
                    if (vm != null)
                    {
                        Log.Information(
                            $"Updating WebUserId: {vm.WebUserId}, Status: {status}, UserName: {vm.UserName}, Duration: {p.duration}.");
                        vm.StartTimer(p.duration);
                        vm.DeviceType = DeviceTypeHelper.GetDeviceType(p.device_type);
                        vm.IsNotSelf = vm.UserId != _userArg.pwaUserId;
                        vm.Status = status;
                        // Web entries are subscribed whenever not Declined or Disconnected, with
                        // no own-user check, unlike the non-web branch.
                        if (!IsDisconnected(status))
                        {
                            CreatePlugin4NewParticipant(vm);
                        }


                        if (!string.IsNullOrEmpty(p.avatar))
                        {
                            _profilePictureDownloadService.Download(vm, p.avatar);
                        }
                    }
                }

                // The list is re-sorted and the grid refreshed after every update, even when no
                // entry matched.
                await ReOrderParticipantList();
                await UpdateParticipantGrid();
            }
            catch (Exception exception)
            {
                Log.Information(exception.Message);
            }
        });
    }

    /// <summary>True for a Declined or Disconnected status, in any letter case.</summary>
    private static bool IsDisconnected(string status) =>
        string.Equals(status, "Declined", StringComparison.OrdinalIgnoreCase) || string.Equals(status, "Disconnected", StringComparison.OrdinalIgnoreCase);

    private async Task UpdateScreenShareView()
    {
        // With no participants the share state is cleared; pagination is refreshed only if a share
        // was showing.
        if (!VideoViewModels.Any())
        {
            if (IsSharingScreen)
            {
                await UpdatePaginationStatus(NavigationDirection.Refresh);
            }

            IsSharingScreen = false;
            SelectedParticipant = null;
            return;
        }

        List<VideoViewModel> filteredVideoViewModels;
        // The list is copied under the lock, and the copy is searched, so the search does not walk
        // VideoViewModels directly.
        lock (_videoViewModelsLock)
        {
            filteredVideoViewModels = VideoViewModels.ToList();
        }
        // If several entries are sharing, only the first one in collection order is shown.
        var shareView = filteredVideoViewModels.FirstOrDefault(v => v.IsScreenShare);
        if (shareView != null)
        {
            if (shareView.UserId != _userArg.pwaUserId)
            {
                // A remote sharer is moved to the top; the user's own share stays in place.
                await AddParticipantToTop(shareView);
            }

            // Pagination is refreshed only on the transition into sharing, not on every call.
            if (!IsSharingScreen)
            {
                IsSharingScreen = true;
                await UpdatePaginationStatus(NavigationDirection.Refresh);
            }

            if (SelectedParticipant == null)
            {
                SelectedParticipant = shareView;
                ScreenShareFeed = null;
            }
            else
            {
                // The selection moves only to a sharer with a different user id. ScreenShareFeed
                // is reset whenever the selection changes, so the view picks up the new feed.
                if (shareView.UserId != null && shareView.UserId != SelectedParticipant.UserId)
                {
                    SelectedParticipant = shareView;
                    ScreenShareFeed = null;
                }
            }
        }
        else
        {
            if (IsSharingScreen)
            {
                IsSharingScreen = false;
                await UpdatePaginationStatus(NavigationDirection.Refresh);
            }
            
            SelectedParticipant = null;
            ScreenShareFeed = null;
        }
    }

    private void UnSubscribe(VideoViewModel r)
    {
        // Unsubscribes only when a plugin exists and a subscription is active; IsSubscribed is not
        // reset here.
        if (r is { PluginId: not null, IsSubscribed: true })
        {
            Log.Information("Unsubscribe video of " + r.UserName);
            if (r.PluginId.HasValue) _videoRoomService.Unsubscribe(r.PluginId.Value);
        }
    }

    /// <summary>
    /// Creates the plugin4 new participant.
    /// </summary>
    /// <param name="r">The participant.</param>
    private void CreatePlugin4NewParticipant(VideoViewModel r)
    {
        // All four conditions must hold: the video WebRTC link is up, this is a video call, there
        // is no existing subscription, and OriginalStatus is exactly "Connected" (case-sensitive).
        if (IsVideoWebRTCUp && IsVideoCall && !r.IsSubscribed && r.OriginalStatus == "Connected")
        {
            if (r.PublisherId.HasValue && (r.PublishingVideo || r.IsScreenShare))
            {
                Log.Information($"Creating Subscriber's ({r.UserName}-{r.PublisherId}) Video Plugin.");
                // IsSubscribed is set before the service call, so a repeated call for the same
                // participant does not create a second plugin.
                r.IsSubscribed = true;
                _videoRoomService.CreatePlugin4NewParticipant(r.PublisherId.Value);
            }
        }
    }

    /// <summary>
    /// Processes the new participant.
    /// </summary>
    /// <param name="newParticipant">The new participant.</param>
    private void ProcessNewParticipant(VideoViewModel newParticipant)
    {
        CreatePlugin4NewParticipant(newParticipant);
    }

    /// <summary>
    /// Subscribes the new participant to the video and audio feeds of the publisher.
    /// </summary>
    /// <param name="publisher">The publisher.</param>
    public void SubscribeNewParticipant(NewPublisher publisher)
    {
        // The publisher is looked up in GridParticipants only, so participants not currently in
        // the grid are not subscribed; the own Caller id is skipped.
        var participant = GridParticipants.FirstOrDefault(s => s.PublisherId == publisher.PublisherId);
        if (participant != null && participant.PublisherId != Caller)
        {
            Log.Information("Subscribing New Participant " + participant.UserName);
            ProcessNewParticipant(participant);
        }
    }

    public void SubscribeVideoFromParticipantList(List<long> participants)
    {
        Log.Information("Participant List to Subscribe: " + string.Join(", ", participants));
        foreach (var id in participants)
        {
            // Ids are resolved in VideoViewModels first, but the subscription uses the matching
            // GridParticipants entry. Ids missing from either list are logged and skipped.
            var participant = VideoViewModels.FirstOrDefault(s => s.PublisherId == id);
            if (participant == null)
            {
                Log.Information($"Failed to subscribe video of {id}");
                continue;
            }

            if (participant.PublisherId != Caller)
            {
                VideoViewModel foundParticipant =
                    GridParticipants.FirstOrDefault(s => s.PublisherId == participant.PublisherId);
                if (foundParticipant != null)
                {
                    ProcessNewParticipant(foundParticipant);
                }
                else
                {
                    Log.Information($"Didn't find {participant.PublisherId} in GridParticipants");
                }
            }
        }
    }


    public async Task RemoveParticipantFromGridAsync(Participant p)
    {
        if (p == null)
        {
            Log.Error("Participant is null.");
            return;
        }

        // Only the first entry with this link id is removed from both lists.
        var participant = VideoViewModels.FirstOrDefault(v => v.LinkId == p.link_id);
        if (participant != null)
        {
            VideoViewModels.Remove(participant);
            ParticipantListModels.Remove(participant);
            await ReOrderParticipantList();
        }

        if (participant != null)
        {
            try

            {
                await UpdateParticipantGrid();

                // The leave sound plays only for a participant whose original status was
                // Connected, and only when no other sound is playing.
                if (participant.OriginalStatus == "Connected")
                {
                    if (!RingtonePlayer.Instance.IsPlaying)
                    {
                        RingtonePlayer.Instance.PlayAsync("user_left.wav", SelectedAudioOutputDevice);
                    }
                }
                
            }
            catch (Exception e)
            {
                Log.Error("Error in removing participant from the grid. " + e.Message);
            }
        }
    }

    private void ReadConfig()
    {
        // Replaces _config entirely; SelectDevices reads the new value afterwards.
        _config = ConfigLoader.LoadConfigFile();
    }

    private void SelectAudioInputDevice()
    {
        // An exact name match wins first. Next comes the first device whose name contains the
        // configured name, and then the device manager's default. For example, config "USB Mic"
        // with devices ["Built-in", "USB Mic (2)"] picks "USB Mic (2)". An empty list leaves the
        // selection unchanged.
        if (ListOfAudioInputDevice.Any(s => s == _config.Device.AudioInputDeviceName))
        {
            SelectedAudioInputDevice = _config.Device.AudioInputDeviceName;
            Log.Information("Selected Audio Input Device: " + SelectedAudioInputDevice);
            return;
        }


        if (ListOfAudioInputDevice.Any())
        {
            if (_config.Device.AudioInputDeviceName != null)
            {
                var foundDevice =
                    ListOfAudioInputDevice.FirstOrDefault(s =>
                        s.Contains(_config.Device.AudioInputDeviceName));

                if (foundDevice != null)
                {
                    SelectedAudioInputDevice = foundDevice;
                    Log.Information("Selected Audio Input Device: " + SelectedAudioInputDevice);
                }
                else
                {
                    SelectedAudioInputDevice = _deviceManager.GetDefaultAudioInputDevice();
                    Log.Information(
                        "Did not find the selected device. So, selecting the first one " +
                        SelectedAudioInputDevice);
                }
            }
            else
            {
                SelectedAudioInputDevice = _deviceManager.GetDefaultAudioInputDevice();
                Log.Information(
                    "Did not find the selected device. So, selecting the first one " + SelectedAudioInputDevice);
            }
        }
    }

    private void SelectAudioOutputDevice()
    {
        if (ListOfAudioOutputDevice != null)
        {
            // Output selection uses an exact match, then the device manager's default; unlike
            // input, there is no partial-name step.
            if (ListOfAudioOutputDevice.Any(s => s == _config.Device.AudioOutputDeviceName))
            {
                SelectedAudioOutputDevice = _config.Device.AudioOutputDeviceName;
                Log.Information("Selected Audio Output Device: " + SelectedAudioOutputDevice);
                return;
            }
        }

        if (ListOfAudioOutputDevice != null && ListOfAudioOutputDevice.Any())
        {
            SelectedAudioOutputDevice = _deviceManager.GetDefaultAudioOutputDevice();
        }
    }
    private string SelectCamera(string cameraName)
    {
        var videoInputDevice = string.Empty;
        if (_cameras != null)
        {
            // An exact camera name match wins; otherwise the first enumerated camera is used. With
            // no cameras, or a null list, the result is an empty string.
            if (_cameras.Any(s => s.Name == cameraName))
            {
                videoInputDevice = cameraName;
                Log.Information("Selected Camera: " + videoInputDevice);
                return videoInputDevice;
            }
            

            if (_cameras.Any())
            {
                videoInputDevice = _cameras[0].Name;
                Log.Information("Did not find the selected camera. So, selecting the first one " +
                                videoInputDevice);
                return videoInputDevice;
            }
        }

        return videoInputDevice;
    }

    /// <summary>
    /// Selects the devices.
    /// </summary>
    private void SelectDevices()
    {
        // Device selection is skipped entirely when the config has no device section, which the
        // select methods below need.
        if (_config?.Device != null)
        {
            SelectAudioInputDevice();
            SelectAudioOutputDevice();
            SelectedCameraDevice = SelectCamera(_config.Device.VideoDeviceSourceName);
        }
    }

    /// <summary>
    /// Checks the device configuration.
    /// </summary>
    private async void CheckDeviceConfiguration()
    {
        // Only an empty string counts as unconfigured; a null selection does not trigger the
        // warning.
        if (SelectedAudioInputDevice == string.Empty || SelectedAudioOutputDevice == string.Empty)
        {
            Log.Information("Audio/Video Devices are not configured.");
            await UpdateStatus("Audio/Video Devices are not configured.");
        }
    }

    /// <summary>
    /// Lordezo call signal for outgoing call
    /// </summary>
    private async Task InitLordezoOutgoingCall(string groupId, bool alwaysOn = false, bool huddlePush = false)
    {
        // A new message id per call signal; GetPayload and GetContentJson embed it in every
        // receiver payload built below.
        MessageId = Guid.NewGuid().ToString();
        GroupIdForRelay = groupId;

        if (RoomResponse != null)
        {
            var requestMessage = GetCallMessageRequest(groupId, CallIncomingType.Start);
            BaseResponse response = null;
            try
            {
                if (_globalLordezoService != null)
                {
                    // A failing or throwing initiate call is logged and leaves response null, so
                    // nothing is published.
                    response = await _globalLordezoService?.InitiateCallAsync(requestMessage);
                }
            }
            catch (Exception ex)
            {
                Log.Information(ex.Message);
            }

            if (response != null)
            {
                _lordezoCallInitiated = response.Message;
                // Callee.Split always yields at least one entry, so Receivers[0] exists. Its
                // payload is reused and extended with the first callee as conversation reference
                // and its creation time as order id.
                var payload = requestMessage.Receivers[0].Payload;
                payload.ConversationRefId = GetParticipants().FirstOrDefault();
                payload.OrderId = payload.CreateAt;
                payload.SenderAvatar = _userArg.pwaAvatarUrl;

                payload.SenderName = _userArg.pwaName;

                var callRelayMessage = new RelayMessage
                {
                    MessageId = payload.MessageId,
                    MessageType = "OUTBOX",
                    Payloads = [payload],
                    Priority = 9,
                    Ttl = 30000,
                    SenderId = _userArg.pwaUserId,
                    Timestamp = payload.CreateAt,
                    Receivers = GetParticipants().ToArray(),
                    IgnorePublish = true,
                };
                // The relay message goes to both the upstream and downstream topics, only when the
                // service reports "success" and the room is not always-on.
                if (_lordezoCallInitiated == "success")
                {
                    if (!RoomResponse.AlwaysOn)
                    {
                        _globalMqtt.Publish(_relayTopicUpstream, callRelayMessage.ToJsonString());
                        _globalMqtt.Publish(_relayTopicDownstream, callRelayMessage.ToJsonString());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates the lordezo service.
    /// </summary>
    private void CreateGlobalLordezoService()
    {
        // Reads _userArg for the token info, so it depends on ParseArguments having set it;
        // requests time out after 30 seconds.
        _globalLordezoService = new ServiceManager()
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        _globalLordezoService.Init(Globals.LORDEZO);

        _globalLordezoService.SetTokenInfo(new TokenInfo()
        {
            UserId = _userArg.pwaUserId,
            UserDeviceId = _userArg.pwaDeviceId,
            AccessToken = _userArg.accessToken,
            RefreshToken = _userArg.refreshToken,
        });
    }


    /// <summary>
    /// Call Access API call for the given room
    /// </summary>
    public async Task InitiateJanus()
    {
        try
        {
            Log.Information("Lordezo Service: access-key api has been called with Room Id : " + RoomResponse.RoomId +
                      ".");
            // A failed fetch is logged and leaves _callAccessToken as it was; Janus starts only if
            // a token is present afterwards.
            _callAccessToken = await _globalLordezoService.GetAccessKeyAsync(RoomResponse.RoomId);
        }
        catch (Exception e)
        {
            Log.Information(e.Message);
        }

        if (_callAccessToken != null)
        {
            InitJanus(_iceServers);
        }
    }

    /// <summary>
    /// Send Status via LORDEZO Stream
    /// </summary>
    /// <param name="status">Status to send</param>
    /// <param name="roomId">Room ID</param>
    public async Task UpdateStatusViaMQTT(string status, string roomId)
    {
        if (RoomResponse == null)
        {
            return;
        }

        try
        {
            // "Connected" clears the publisher status on the UI thread. That empty status is what
            // AddToObservableCollectionAsync checks before playing the join sound.
            if (status.ToLower() == "Connected".ToLower())
            {
                await Dispatcher.UIThread.InvokeAsync(() => { _pubViewModel.Status = string.Empty; });
            }

            // The status is sent to the service only during a call, upper-cased, e.g. "connected"
            // becomes "CONNECTED".
            if (IsInACall)
            {
                if (_globalLordezoService != null)
                {
                    await _globalLordezoService.UpdateStatusAsync(roomId, status.ToUpper());
                }
            }
        }
        catch (Exception e)
        {
            Log.Error("Failed to sent status -> " + status.ToUpper() + ": " + e.Message);
        }
    }

    private CallMessageRequest GetCallMessageRequest(string groupId, CallIncomingType callIncomingType)
    {
        return new CallMessageRequest
        {
            RoomId = RoomResponse.RoomId,
            Receivers = GetReceivers(groupId, callIncomingType),
        };
    }

    /// <summary>
    /// One MessageBin per callee, each with its own payload object built separately, so timestamps
    /// can differ slightly between receivers.
    /// </summary>
    private List<MessageBin> GetReceivers(string groupId, CallIncomingType callIncomingType)
    {
        var receivers = new List<MessageBin>();
        var participants = GetParticipants();
        foreach (var participant in participants)
        {
            var bin = new MessageBin
            {
                To = participant,
                Payload = GetPayload(groupId, callIncomingType)
            };
            receivers.Add(bin);
        }

        return receivers;
    }


    private MessageData GetPayload(string groupId, CallIncomingType callIncomingType)
    {
        var payload = new MessageData
        {
            From = _userArg.pwaUserId,
            ContentType = ContentType.Call,
            Type = ConversationType.Chat,
            MessageId = MessageId,
        };
        // ContentJson is filled only when a message id exists. CreateAt and ModifyAt share one
        // Unix-millisecond value.
        if (payload.MessageId != null)
            payload.ContentJson = GetContentJson(payload.MessageId, callIncomingType);
        Log.Information("ContentJson: " + payload.ContentJson);
        payload.GroupId = groupId;
        var now = DateTime.UtcNow.ToUnixMilliseconds();
        payload.CreateAt = now;
        payload.ModifyAt = now;

        return payload;
    }

    private string GetContentJson(string messageId, CallIncomingType callIncomingType)
    {
        // Starts from the room response and adds the call direction, the message id, a video flag
        // from the room's call type, and every callee as a participant.
        var payload = RoomResponse.ToCallMessagePayload();
        payload.Status = "origin_desktop";
        payload.CallType = callIncomingType;
        payload.MessageId = messageId;
        payload.HasVideo = RoomResponse.CallType == CallType.Video;

        var participants = GetParticipants();
        payload.Participants = [];
        foreach (var participant in participants)
        {
            payload.Participants.Add(new Lordezo.Wrapper.Models.MessagePayload.Participant()
            {
                UserId = participant,
                UserType = UserType.Comm
            });
        }

        // Names are camel-cased except where a property name is set explicitly, because
        // OverrideSpecifiedNames is false. Null values are left out of the JSON.
        return JsonConvert.SerializeObject(
            payload, new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy
                    {
                        OverrideSpecifiedNames = false
                    }
                },
                NullValueHandling = NullValueHandling.Ignore
            }
        );
    }

    public void UpdateRoomId()
    {
        if (RoomResponse != null)
        {
            // If several plugins share a name, the later one wins; a missing plugin leaves the
            // previous room id in place.
            foreach (var p in RoomResponse.Plugins)
            {
                if (p.PluginName == "audiobridge")
                {
                    AudioBridgeRoomId = p.Room;
                }

                if (p.PluginName == "videoroom")
                {
                    VideoRoomRoomId = p.Room;
                }
            }
        }
    }

    private List<string> GetParticipants()
    {
        // Splits on commas without trimming, so "a, b" gives "a" and " b".
        return Callee.Split(',').ToList();
    }

    private List<string> GetParticipantsForCreateRoom()
    {
        var participants = new List<string>();
        // Only outgoing calls pass callees when the room is created. Continuity calls and other
        // directions pass an empty list.
        switch (CallDirection)
        {
            case (int)CallDirectionEnum.Outgoing:
                participants.AddRange(Callee.Split(','));
                break;
            case (int)CallDirectionEnum.Continuity:
                break;
        }

        return participants;
    }

    private void InitJanus(List<RTCIceServer> iceServers)
    {
        try
        {
            Log.Information("Creating Janus Session.");
            // For In App Calling only
            // we can Update Janus WebSocket URL if the server url is supported
            // to connect dynamically. It's Hardcoded now
            _webSocketTransport = RoomResponse != null
                ? new WebSocketJanusTransport(RoomResponse.Plugins[0].ServerUrl)
                : new WebSocketJanusTransport(" wss://janus.media.example/wss");

            _webSocketTransport.Janus_Server_Down += _web_socket_transport_Janus_Server_Down;
            _webSocketTransport.WEB_SOCKET_CONNECTED += _webSocketTransport_WEB_SOCKET_CONNECTED;

            // The identity and room token come from the access key fetched in InitiateJanus, so
            // _callAccessToken must be set before this runs.
            _janusClient =
                new JanusClient(_webSocketTransport, iceServers, _callAccessToken.Identity,
                    _callAccessToken.RoomToken);
            _janusSession = _janusClient.CreateSession();

            _janusSession.Session_Created += JanusSession_SessionCreated;
            _janusSession.Plugin_Ready += JanusSession_PluginReady;
        }
        catch (JanusException ex)
        {
            // Janus errors are logged and rethrown to the caller; other exception types propagate
            // without logging here.
            Log.Error("Janus Server is Down. Error: " + Environment.NewLine + ex.Message);
            throw;
        }
    }

    private void JanusSession_SessionCreated(object sender, JanusBaseResponse e)
    {
        // Without a room the session event is ignored and IsJanusSessionCreated stays unset.
        if (RoomResponse == null) return;
        IsJanusSessionCreated = true;
        // The session is kept alive, then audio starts before video. An audio call type starts
        // video muted.
        _janusSession.StartKeepAlive();
        InitiateAudioCall();

        if (RequestedCallType == CallTypeConstants.Audio)
        {
            IsVideoMuted = true;
        }
        InitiateVideoCall();
    }
}
