/*
 * Runs the call lifecycle for this view model. Commands arrive from the PWA as JSON over a
 * loopback TCP server, and incoming calls arrive from MQTT status. Accept and reject decisions
 * come back as messenger messages from the incoming-call window. Rooms are created through the
 * Lordezo service, which stores the result in RoomResponse. That value, IsInACall, the Janus
 * objects, the three one-second timers and the MQTT pending-decline values (IsDeclined, RoomId)
 * are shared across these paths. InitializeCallRelatedVariables must run before a room is created,
 * because it replaces CurrentCall and clears RoomResponse. EndCall is the single teardown that
 * stops timers, clears collections and disposes Janus.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using Lordezo.Wrapper.Models;
using CommunityToolkit.Mvvm.Messaging;
using Comm.Net.CommNetCoreServer;
using Comm.Net.Models;
using Comm.Net.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Comm.Net.Helpers;
using Comm.Net.Messages;
using Comm.Net.Views;
using Alpha.Logging;
using Callee = Comm.Net.Models.Callee;


namespace Comm.Net.ViewModels
{
    public partial class AudioCallViewModel : ViewModelBase,
    Interfaces.IVideoCall,
        Interfaces.IAudioCall,
        Interfaces.IAudioStatus,
        IDisposable,
        IRecipient<OpenSettingsMessage>,
        IRecipient<IncomingCallMessage>,
        IRecipient<ScreenConfigMessage>
    {
         #region Support

        /// <summary>
        /// Starts the outgoing ringtone on the selected output device only when nothing is playing.
        /// The ringtone timer calls this every second, and the check stops each tick from
        /// restarting playback. It also clears _isPlayingBusy, the flag that StartBusyTimer sets.
        /// </summary>
        public void PlayRingtoneAsync()
        {
            if (!RingtonePlayer.Instance.IsPlaying)
            {
                RingtonePlayer.Instance.PlayAsync("outgoing.wav", SelectedAudioOutputDevice);
            }
            _isPlayingBusy = false;
        }
        public void StopRingtoneAsync()
        {
            RingtonePlayer.Instance.StopAsync();
        }

        /// <summary>
        /// Resets the ringing counter and creates a fresh System.Timers.Timer. Its Elapsed handler
        /// runs on a thread-pool thread, not the Avalonia UI thread.
        /// </summary>
        void StartRingtoneTimer()
        {
            _ringtoneTime = 0;
            _ringtoneTimer = new Timer(1000); // Calls action every 1 second.
            _ringtoneTimer.Elapsed += RingtoneTimer_Elapsed;
            _ringtoneTimer.Enabled = true;
        }
        private void RingtoneTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Each tick counts one second of ringing. At exactly 60 ticks the timer is stopped
            // first and the call ends with the reason "No Answer". Ticks 1 to 59 only call
            // PlayRingtoneAsync, which restarts the sound once the previous playback has finished.
            _ringtoneTime++;
            if (_ringtoneTime == 60)
            {
                Log.Information($"Total allowed ringing time is passed: {_ringtoneTime}", callerName: nameof(RingtoneTimer_Elapsed));
                StopRingtoneTimer();
                CallNotReceived(RejectType.NoAnswer);
            }
            else
            {
                PlayRingtoneAsync();
            }
        }
        /// <summary>
        /// Callable when no timer exists: the counter is reset and the null check skips the rest.
        /// This is why StartCall, CallRejected, EndCall and Dispose can all call it without
        /// checking first. The ringtone itself is only stopped when a timer was present.
        /// </summary>
        public void StopRingtoneTimer()
        {
            _ringtoneTime = 0;
            if (_ringtoneTimer != null)
            {
                // The handler is detached before the timer is disposed, and the field is nulled so
                // the next null check sees no timer.
                _ringtoneTimer.Elapsed -= RingtoneTimer_Elapsed;
                _ringtoneTimer.Enabled = false;
                _ringtoneTimer.Dispose();
                _ringtoneTimer = null;
                StopRingtoneAsync();
                Log.Information("Outgoing Ringtone has been stopped.", callerName: nameof(StopRingtoneTimer));
            }
        }

        /// <summary>
        /// Marks the busy state and counts seconds so that a busy callee ends the call after a
        /// short delay rather than ringing for the full minute.
        /// </summary>
        void StartBusyTimer()
        {
            _isPlayingBusy = true;
            _busyTime = 0;
            _busyTimer = new Timer(1000); // Calls action every 1 second.
            _busyTimer.Elapsed += BusyTimer_Elapsed;
            _busyTimer.Enabled = true;
        }
        private void BusyTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // When the fifth tick arrives, about five seconds in, the call ends with the reason
            // "On another call". EndCall then calls StopBusyTimer, which removes this timer.
            _busyTime++;
            if (_busyTime == 5)
            {
                Log.Information($"Total busy time is passed: {_busyTime}", callerName: nameof(BusyTimer_Elapsed));
                CallNotReceived(RejectType.Busy);
            }
        }
        /// <summary>
        /// Does nothing when no busy timer exists. Otherwise it disables, detaches and disposes the
        /// timer and resets the counter, so a later StartBusyTimer begins again from zero.
        /// </summary>
        public void StopBusyTimer()
        {
            if (_busyTimer != null)
            {
                _busyTimer.Enabled = false;
                _busyTimer.Elapsed -= BusyTimer_Elapsed;
                _busyTimer.Dispose();
                _busyTime = 0;
                _busyTimer = null;
            }
        }

        /// <summary>
        /// Counts one-second ticks of a group call so that participants who have not joined within
        /// a minute can be removed from the room.
        /// </summary>
        void StartGroupCallTimer()
        {
            _groupCallDuration = 0;
            _groupCallTimer = new Timer(1000); // Calls action every 1 second.
            _groupCallTimer.Elapsed += GroupCallTimer_ElapsedAsync;
            _groupCallTimer.Enabled = true;
        }
        /// <summary>
        /// async void event handler, so nothing awaits it. Each removal has its own try/catch,
        /// which means one failing participant does not stop the removal of the rest.
        /// </summary>
        private async void GroupCallTimer_ElapsedAsync(object sender, ElapsedEventArgs e)
        {
            _groupCallDuration++;
            if (_groupCallDuration == 60)
            {
                Log.Information($"Total allowed group call time is passed: {_groupCallDuration}. Removing participants who are connected.", callerName: nameof(GroupCallTimer_ElapsedAsync));
                // The timer is stopped before the removals start, so this block runs once per
                // started timer.
                StopGroupCallTimer();
                // Both sides are lower-cased, so statuses such as "Connecting" or "connecting"
                // match. ToList takes a snapshot, so the loop is not affected by the collection
                // changing while removals are awaited.
                var partipants = VideoViewModels.Where(w => w.Status.ToLower() == "Connecting".ToLower()).ToList();
                foreach (var p in partipants)
                {
                    try
                    {
                        var response = await _globalLordezoService?.RemoveParticipantAsync(RoomResponse.RoomId, p.UserId);
                        Log.Information("Remove participant called: " + response.Message, nameof(GroupCallTimer_ElapsedAsync));
                    }
                    catch (Exception exc)
                    {
                        Log.Error("Error while removing participant: " + exc.Message, nameof(GroupCallTimer_ElapsedAsync));
                    }
                }
            }
        }
        /// <summary>
        /// Disables, detaches and disposes the group timer and resets its counter. EndCall calls it
        /// together with the other stop methods.
        /// </summary>
        void StopGroupCallTimer()
        {
            if (_groupCallTimer != null)
            {
                _groupCallTimer.Enabled = false;
                _groupCallTimer.Elapsed -= GroupCallTimer_ElapsedAsync;
                _groupCallTimer.Dispose();
                _groupCallDuration = 0;
            }
        }
        #endregion Support

        #region WebServer   
        /// <summary>
        /// Listens only on the loopback address, at the configured port. The message handler is
        /// attached before Start so that no message can arrive without a handler.
        /// </summary>
        private void StartCommNetTcpServer()
        {
            _commNetServer = new CommNetCoreServer.CommNetServer(IPAddress.Loopback, Globals.Port.Value);
            _commNetServer.RECEIVED_MESSAGE += _commNetServer_RECEIVED_MESSAGE; // Establish incoming message event.
            _commNetServer.Start();
        }
        /// <summary>
        /// Entry point for PWA commands. The order is: reject a null message, deserialize the JSON,
        /// refresh devices and config, then dispatch on requestType. It is async void, so a failure
        /// that escapes here is not observed by any caller.
        /// </summary>
        private async void _commNetServer_RECEIVED_MESSAGE(object sender, CommNetEventArgs e)
        {
            Log.Information("Message from PWA: " + Environment.NewLine + e.Message, callerName: nameof(_commNetServer_RECEIVED_MESSAGE));

            if(e.Message == null)
            {
                Log.Warning("Empty message received from PWA", nameof(_commNetServer_RECEIVED_MESSAGE));
                return;
            }
            // Malformed JSON is logged and ignored, as the handler is async void and an exception
            // here would tear down the application.
            Models.PwaRequest data;
            try
            {
                data = JsonSerializer.Deserialize<Models.PwaRequest>(e.Message);
            }
            catch (JsonException exc)
            {
                Log.Warning("Malformed message received from PWA: " + exc.Message, nameof(_commNetServer_RECEIVED_MESSAGE));
                return;
            }
            // The device lists are built for video only when the payload's callType equals the
            // Video constant. Any other call type builds audio-only lists.
            InitDeviceList(data.payload.callType == Models.CallTypeConstants.Video);
            // Config and device selection are refreshed on every message, after the device lists,
            // so each command works with current device settings.
            ReadConfig();
            SelectDevices();
            switch (data.requestType)
            {
                case Models.PwaMessageCode.Shutdown:
                    Shutdown();
                    break;

                case Models.PwaMessageCode.OutgoingCall:
                    await InitiateOutgoingCall(data.payload);
                    break;

                case Models.PwaMessageCode.ShowConfig:
                    await ShowConfigWindow();
                    break;

                case Models.PwaMessageCode.JoinFromContinuity:
                    // Joining a different room while in a call ends the current call first. For
                    // example, if the current room is R1 and the payload names R2, R1 is ended and
                    // then R2 is joined. If the payload names R1 itself, the join goes ahead
                    // without ending anything.
                    if (IsInACall && data.payload.roomId != RoomResponse.RoomId)
                    {
                        Log.Information("Ending call ["+RoomResponse.RoomId+"] since joining from another call", nameof(_commNetServer_RECEIVED_MESSAGE));
                        await EndCall();
                    }
                    await JoinCallContinuity(data.payload);
                    break;

                default:
                    Log.Warning("Unknown message received from host app: " + data?.ToString(), callerName: nameof(_commNetServer_RECEIVED_MESSAGE));
                    break;
            }
        }
        #endregion WebServer

        #region Room Support
        /// <summary>
        /// Sends a room request with RoomId null and the given group id. The request is only sent
        /// while a call is active and the service exists. The Audio constant maps to CallType.Audio
        /// and any other requested type maps to CallType.Video. A failure is logged and leaves
        /// RoomResponse unchanged.
        /// </summary>
        async Task CreateWebRoom(string grpId, bool alwaysOn = false)
        {
            var roomRequest = new CreateRoomRequest
            {
                AlwaysOn = alwaysOn,
                CallType = RequestedCallType == Models.CallTypeConstants.Audio ? CallType.Audio : CallType.Video,
                Participants = GetParticipants(),
                GroupId = grpId,
                RoomId = null
            };
            try
            {
                if (_globalLordezoService != null && IsInACall)
                {
                    RoomResponse = await _globalLordezoService?.CreateWebRoomAsync(roomRequest);
                }
            }
            catch (Exception exc)
            {
                Log.Information(exc.Message, callerName: nameof(CreateWebRoom));
            }
        }
        /// <summary>
        /// Creates a new room when roomId is null. For an incoming call, the room id from MQTT is
        /// passed so that the request refers to that existing room. The default empty groupId means
        /// no GroupId is sent. A thrown request is logged, and the code below then works with
        /// whatever RoomResponse already holds.
        /// </summary>
        async Task CreateLordezoRoom(string roomId, string teamId, string groupId = "", bool alwaysOn = false, bool huddlePush = false)
        {
            var roomRequest = new CreateRoomRequest
            {
                TeamId = teamId,
                AlwaysOn = alwaysOn,
                CallType = RequestedCallType == Models.CallTypeConstants.Audio ? CallType.Audio : CallType.Video,
                Huddle_Push = huddlePush,
                Participants = GetParticipantsForCreateRoom()
            };
            if (groupId != "")
            {
                roomRequest.GroupId = groupId;
            }
            if (roomId != null)
                roomRequest.RoomId = roomId;
            try
            {
                if (_globalLordezoService != null)
                {
                    RoomResponse = await _globalLordezoService?.CreateRoomAsync(roomRequest, null);
                }
            }
            catch (Exception exc)
            {
                Log.Information(exc.Message, callerName: nameof(CreateLordezoRoom));
            }
            // Ownership is decided by comparing the room owner with this user's PWA link id.
            // CurrentCall must already exist, which InitializeCallRelatedVariables ensures. The
            // requested call type is written onto the response. The meeting URL is the room's
            // WebUrl followed by "?code=" and the room's WebPassword.
            if(RoomResponse != null)
            {
                CurrentCall.IsOwner = RoomResponse.Owner == _userArg.pwaLinkId;
                RoomResponse.CallType = roomRequest.CallType;
                MeetingUrl = RoomResponse.WebUrl + "?code=" + RoomResponse.WebPassword;
                Log.Information("Meeting Url: "+ MeetingUrl, callerName: nameof(CreateLordezoRoom));
            }
            // UpdateRoomId runs whether or not the room request succeeded.
            UpdateRoomId();
        }
        #endregion Room Support

        #region Call Initialization
        /// <summary>
        /// Avalonia windows must be created and shown on the UI thread, so the whole setup is
        /// dispatched there. The window is kept in _incomingCallView so that CloseIncomingView can
        /// close it later. The view model is filled before Show, and its ringtone starts only after
        /// the window is visible. Only the exact lowercase string "video" marks a video call.
        /// </summary>
        private async void ShowIncomingCallView(string userName, string avatarUrl, string callType, bool isGroupCall)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var vm = new IncomingCallViewModel(SelectedAudioOutputDevice)
                {
                    IsGroupCall = isGroupCall,
                    IsVideoCall = callType == "video"
                };
                _incomingCallView = new IncomingCallView()
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    DataContext = vm
                };
                vm.UpdateProperties(userName, avatarUrl, callType,isGroupCall);
                _incomingCallView.Show();
                vm.StartRingtone();
            });
        }

        private async Task StartCall()
        {
            // A null RoomResponse means room creation did not produce a room. The user sees an
            // error popup, the per-call state is reset and the outgoing ringtone is stopped, so no
            // Janus session is started.
            if (RoomResponse == null)
            {
                IsShowErrorPopup = true;
                InitializeCallRelatedVariables();
                StopRingtoneTimer();
                return;
            }
            await UpdateStatus("Ringing");
            await InitiateJanus();
        }
        /// <summary>
        /// The displayed time is reset to "00:00" before the duration timer starts, so the first
        /// value shown is zero. The status text is then cleared.
        /// </summary>
        public async Task StartCallDurationCalculator()
        {
            await UpdateCallTime("00:00");
            StartCallDurationTimer();
            await UpdateStatus(string.Empty);
        }
        /// <summary>
        /// async void. All window changes are dispatched to the UI thread. Passing false only hides
        /// the window, and the call state is left as it is.
        /// </summary>
        public async void ShowUI(bool showUI)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ShowInTaskbar = showUI;
                if (showUI)
                {
                    IsShowParticipants = true;
                    // With a debugger attached the call window is not kept on top. Otherwise it is
                    // kept above other windows.
                    if (Debugger.IsAttached)
                    {
                        Window.Topmost = false;
                    }
                    else
                    {
                        Window.Topmost = true;
                    }
                    // On macOS the major version is read from two characters at offset 5 of
                    // Environment.OSVersion. For a string such as "Unix 15.1.0" this gives "15",
                    // and since 15 is at least 15, Topmost is switched off again.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        // Topmost causes screenshare issues in macOS Sequoia (v15+)
                        string osver = Environment.OSVersion.ToString();
                        var majorVersion = osver.Substring(5, 2);
                        Log.Information("Version: " + majorVersion, nameof(ShowUI));
                        if (int.Parse(majorVersion) >= 15)
                        {
                            Window.Topmost = false;
                        }
                    }
                    // A minimized window is restored first, so that Show brings it on screen.
                    if (Window.WindowState == WindowState.Minimized)
                        Window.WindowState = WindowState.Normal;
                    Window.Show();
                    Log.Information("Show Call UI", callerName: nameof(ShowUI));
                }
                else
                {
                    Window.Hide();
                }
            });
        }

        /// <summary>
        /// IsInACall is checked for each callee, so nothing is added when no call is active. Each
        /// callee is added at index 0 with status "Connecting".
        /// </summary>
        public void UpdateCallee(Callee[] callees)
        {
            foreach (var c in callees)
            {
                if (IsInACall)
                {
                    Log.Information("Adding User: " + c.id + "-" + c.name, callerName: nameof(UpdateCallee));
                    AddToCollection(0, c.linkId, c.id, c.name, c.avatarUrl, null, "Connecting", false, true, false, null, null);
                }
            }
        }
        #endregion Call Initialization

        #region Call End-Terminate
        /// <summary>
        /// Returns at once when no call is active, so the several paths that can end a call
        /// (timers, rejection, dispose, joining another room) tear it down only once. All steps
        /// share one try block. An exception partway through is logged, and the steps after it do
        /// not run.
        /// </summary>
        public async Task EndCall(string reason = null)
        {
            if (!IsInACall)
            {
                return;
            }
            try
            {
                IsLocalScreenShareOff = true;
                if (_selectScreenWindowViewModel != null)
                {
                    await _selectScreenWindowViewModel.CloseVideoSource();
                    await Dispatcher.UIThread.InvokeAsync(() => _selectScreenWindowViewModel.Window.Close());
                }
                // Builds the ended-call summary. With 5 unique participants, " & 3 others" is
                // appended to CallerInfo. With fewer than 2, the user's own name with "(You)" and
                // their avatar are shown. With exactly 2, CallerInfo is left as it is.
                if (TotalUniqueParticipants > 2)
                {
                    IsGroup = true;
                    CallerInfo += " & " + (TotalUniqueParticipants - 2) + " others";
                    Log.Information("Caller Name : " + CallerInfo + " & " + (TotalUniqueParticipants - 2) + " others", callerName: nameof(EndCall));
                }
                if (TotalUniqueParticipants < 2)
                {
                    CallerName = $"{_userArg.pwaName} (You)";
                    CallerInfo = CallerName;
                    CallerProfileUrl = _userArg.pwaAvatarUrl;
                    Log.Information("Caller Name : " + CallerInfo, callerName: nameof(EndCall));
                    Log.Information("Total Unique Participants : " + TotalUniqueParticipants, callerName: nameof(EndCall));
                }
                // Always-on rooms are labelled "Meeting Ended" and shown as a group. All other
                // rooms are labelled "Call Ended".
                if (RoomResponse != null && RoomResponse.AlwaysOn)
                {
                    RoomType = "Meeting Ended";
                    IsGroup = true;
                }
                else
                {
                    RoomType = "Call Ended";
                }
                // Clears the MQTT pending-decline values that InitiateIncomingCall set for this
                // room.
                _globalMqtt.IsDeclined = false;
                _globalMqtt.RoomId = null;
                // The ended screen shows the measured call time when there is one. Otherwise it
                // shows the reason, unless the reason is null, empty or "Empty". For example, an
                // unanswered outgoing call has no CallTime and the reason "No Answer", so "No
                // Answer" is shown.
                if (!string.IsNullOrEmpty(CallTime))
                {
                    LastCallDuration = CallTime;
                    Log.Information("Call time is not null",callerName:nameof(EndCall));
                }
                else
                {
                    if (reason != "Empty" && !string.IsNullOrEmpty(reason))
                    {
                        LastCallDuration = reason;
                    }
                }
                Log.Information("Call is Ended. Call Duration is " + CallTime + ".", callerName: nameof(EndCall));
                // CallTime is cleared only after it has been copied into LastCallDuration above.
                // Reversing the order would lose the duration.
                await UpdateCallTime(string.Empty);
                StopTimeCalculation();
                StopRingtoneTimer();
                StopBusyTimer();
                StopGroupCallTimer();
                IsVideoMuted = false;
                IsVideoCall = false;
                IsAudioCall = false;
                IsShowParticipants = false;
                IsSharingScreen = false;
                SelectedParticipant = null;
                ScreenShareFeed = null;
                await CloseIncomingView();
                _profilePictureDownloadService.CancelAll();
                ClearCollection();
                _callDuration = 0;
                Callee = string.Empty;
                IsInCall = false;
                _groupShareUrl = null;
                MeetingUrl = null;
                await _audioBridgeService?.EndCall();
                IsCallEnded = true;
                _videoRoomService?.EndCall();
                CallDirection = -1;
                // Plugins are detached before DisposeJanus disposes the session, transport and
                // client.
                if (_janusSession != null)
                {
                    _janusSession?.DetachAllPlugins();
                }
                DisposeJanus();
                // InitializeCallRelatedVariables also nulls RoomResponse and creates a new
                // CurrentCall, so nothing after this point can refer to the old room.
                InitializeCallRelatedVariables();
                IsCameraInUse = false;
                IsInACall = false;
            }
            catch (Exception exc)
            {
                Log.Error("Error in EndCall: " + exc.Message, callerName: nameof(EndCall));
            }
        }
        /// <summary>
        /// Declines the current room on the server using the user's access token. It does nothing
        /// without a room. Errors are logged and not rethrown, so callers go on with their local
        /// teardown.
        /// </summary>
        public async Task SendDisconnectionMessage()
        {
            try
            {
                if (RoomResponse != null)
                    await _globalLordezoService.DeclineCallAsync(RoomResponse.RoomId, _userArg.accessToken);
            }
            catch (Exception exc)
            {
                Log.Information("Error in decline call/Status Update: " + exc.Message, callerName: nameof(SendDisconnectionMessage));
            }
        }

        private bool IsCallTerminateAllowed()
        {
            // The room may be terminated on the server only by the side that started the call, and
            // never for an always-on room.
            return IsCallInitiatedByMe && !IsAlwaysOn;
        }

        /// <summary>
        /// Returns every per-call flag to its default before a new call or after a failed one. It
        /// also replaces CurrentCall and clears RoomResponse, so it must run before GetRoomResponse
        /// or CreateLordezoRoom fill them again.
        /// </summary>
        private void InitializeCallRelatedVariables()
        {
            _groupShareUrl = null;
            IsVideoEnable = true;
            IsInACall = false;
            IsCallInitiatedByMe = false;
            IsJanusSessionCreated = false;
            IsInAudioRoom = false;
            IsInVideoRoom = false;
            IsAudioOfferSend = false;
            IsVideoOfferSend = false;
            IsCallDurationCalculationStarted = false;
            IsAudioWebRTCUp = false;
            IsVideoWebRTCUp = false;
            IsAudioMediaUp = false;
            IsVideoMediaUp = false;
            IsAudioMuted = false;
            IsVideoMuted = false;
            IsNotMutedNotTalking = true;
            IsVideoCall = false;
            IsAudioCall = false;
            _lordezoCallInitiated = string.Empty;
            _callDuration = 0;
            Callee = string.Empty;
            RoomResponse = null;
            IsCallConnected = false;
            AnyoneCanTalk = true;
            MessageId = string.Empty;
            CurrentCall = new CallInfo();
        }

        /// <summary>
        /// Runs on the UI thread. The null-conditional close means a missing incoming window is
        /// simply skipped.
        /// </summary>
        async Task CloseIncomingView()
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _incomingCallView?.Close();
                _incomingCallView = null;
            });
        }
        /// <summary>
        /// async void, so callers carry on before the clearing finishes. A snapshot is taken first,
        /// the bound collections are cleared on the UI thread, and the view models in the snapshot
        /// are then marked unsubscribed and disposed.
        /// </summary>
        private async void ClearCollection()
        {
            var views = VideoViewModels.ToList();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                VideoViewModels.Clear();
                ParticipantListModels.Clear();
                GridParticipants.Clear();
            });
            foreach (var vm in views)
            {
                vm.IsSubscribed = false;
                vm.Dispose();
            }
            Log.Information("Participants collection cleared", callerName: nameof(ClearCollection));
        }

        /// <summary>
        /// Disposes the session, then the transport, then the client, and nulls each field. Because
        /// every call is null-conditional, calling this again after the objects are gone does
        /// nothing.
        /// </summary>
        void DisposeJanus()
        {
            Log.Information("DisposeJanus method is called.", callerName: nameof(DisposeJanus));
            _janusSession?.Dispose();
            _janusSession = null;
            _webSocketTransport?.Dispose();
            _webSocketTransport = null;
            _janusClient?.Dispose();
            _janusClient = null;
        }

        /// <summary>
        /// Stops the local TCP server and the ringtone, then ends any active call, then disconnects
        /// MQTT. As async void, it returns to its caller at the first await, before the call has
        /// ended.
        /// </summary>
        public async void Dispose()
        {
            Log.Information("Disposing audio call view model", callerName: nameof(Dispose));
            AudioBridgeRoomId = 0;
            StatusMessage = string.Empty;
            _commNetServer.Stop();
            _commNetServer.Dispose();
            StopRingtoneTimer();
            Log.Information("Ending call while disposing the audio call view model", callerName: nameof(Dispose));
            await EndCall();
            await _globalMqtt.Disconnect();
        }
        #endregion Call End-Terminate

        #region System Messages
        /// <summary>
        /// Handles the incoming-call window's decision on the UI thread. Accepted hands over to
        /// IncomingCallAccepted. CallNotReceived declines on the server and ends the call with the
        /// reason "Empty", which EndCall does not use as a displayed duration.
        /// </summary>
        public async void Receive(IncomingCallMessage message)
        {
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                switch (message.Value.CallStatus)
                {
                    case CallReceiveStatus.Accepted:
                        IncomingCallAccepted();
                        break;
                    case CallReceiveStatus.Rejected:
                        // The pending decline of this room is cleared first, as CallRejected does.
                        _globalMqtt.IsDeclined = false;
                        _globalMqtt.RoomId = null;
                        await SendDisconnectionMessage();
                        // Declined before pickup: the server is told, local state is reset and the
                        // Janus session is released, but EndCall is not called because no call UI
                        // is showing.
                        ClearCollection();
                        InitializeCallRelatedVariables();
                        DisposeJanus();
                        break;
                    case CallReceiveStatus.CallNotReceived:
                        await SendDisconnectionMessage();
                        Log.Information("Call not received", callerName: nameof(Receive));
                        CallNotReceived(RejectType.Empty);
                        break;
                    default:
                        Log.Warning($"Unknown call status: {message.Value.CallStatus}", callerName: nameof(Receive));
                        break;
                }
            });
        }
        public void Receive(OpenSettingsMessage message)
        {
            // The settings window is opened without awaiting it, so this handler returns right
            // away.
            ShowConfigWindow();
        }
        #endregion System Messages

        #region Call Not Received
        /// <summary>
        /// Maps the reject type to the text shown on the ended screen. Any unlisted type gives
        /// "Empty", which EndCall ignores when setting LastCallDuration.
        /// </summary>
        private async void CallNotReceived(RejectType type)
        {
            Log.Information("Call is not received by the other participant, ending call.",
            callerName: nameof(CallNotReceived));
            string reason = type switch
            {
                RejectType.Busy => "On another call",
                RejectType.NoAnswer => "No Answer",
                RejectType.Rejected => "Declined",
                _ => "Empty",
            };
            await EndCall(reason);
        }
        private async Task CallRejected()
        {
            StopRingtoneTimer();
            // Unlatched before the decline, so its own status echo over MQTT does not end the call a
            // second time (CallEndedByOthers) while this one is ending it.
            _globalMqtt.IsDeclined = false;
            _globalMqtt.RoomId = null;
            await SendDisconnectionMessage();
            // The room is terminated on the server only if no participant's OriginalStatus ever
            // reached "Connected" and this side may terminate it. For example, if the caller hangs
            // up while everyone is still ringing, the room is terminated. If one participant had
            // connected, only this side leaves.
            if (VideoViewModels.All(w => w.OriginalStatus != "Connected"))
            {
                if (IsCallTerminateAllowed())
                {
                    try
                    {
                        if (RoomResponse != null)
                        {
                            await _globalLordezoService?.TerminateRoomAsync(RoomResponse.RoomId);
                            Log.Information("Room is terminated", callerName: nameof(CallRejected));
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.Error($"Error in terminating room: {exc}", callerName: nameof(CallRejected));
                    }
                }
            }
            Log.Information("Ending call since call is rejected", callerName: nameof(CallRejected));
            // "Hang Up" becomes LastCallDuration only when no call time was recorded.
            await EndCall("Hang Up");
        }
        #endregion Call Not Received

        #region Incoming Call
        /// <summary>
        /// Reports busy for another room's id only when this instance has a room, a call is active
        /// and the audio WebRTC link is up. Failures are logged.
        /// </summary>
        public async Task UpdateBusyStatus(string roomId)
        {
            if (RoomResponse == null)
            {
                return;
            }
            try
            {
                if(IsInACall && IsAudioWebRTCUp)
                {
                    if (_globalLordezoService != null)
                    {
                        await _globalLordezoService.UpdateBusyStatusAsync(roomId);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error("Failed to sent busy status: " + exc.Message, nameof(UpdateBusyStatus));
            }
        }
        private async Task InitiateIncomingCall(MqttStatus mqttStatus)
        {
            try
            {
                // An incoming call is ignored while another call is active.
                if (!IsInACall)
                {
                    Log.Information("Incoming Call received.", callerName: nameof(InitiateIncomingCall));
                    InitializeCallRelatedVariables();
                    GetRoomResponse(mqttStatus);
                    InitPublisherViewModel("Connecting");
                    IsInACall = true;
                    if(mqttStatus.call_type == "video")
                    {
                        _pubViewModel.IsVideoMuted = false;
                    }
                    else
                    {
                        _pubViewModel.IsVideoMuted = true;
                    }
                    AddToObservableCollectionAsync(_pubViewModel);
                    // Callee lists the other participants by user id, leaving out this user.
                    var participants = mqttStatus.participants.Where(w => w.user_id != _userArg.pwaUserId).ToList();
                    Callee = string.Join(',', participants.Select(s => s.user_id));
                    CallDirection = (int)CallDirectionEnum.Incoming;

                    var inCallParticipants = mqttStatus.participants.Where(w => w.link_id != _userArg.pwaLinkId).ToList();
                    var myPayload = mqttStatus.participants.FirstOrDefault(w => w.user_id == _userArg.pwaUserId);
                    // GroupUsers names the participant who added this user first, then one name
                    // per remaining link id. For example, if this user was added by A and the
                    // others are A and B on two devices, the result is "A, B". If no participant
                    // matches added_by, only the grouped names remain.
                    var firstParticipant = inCallParticipants
                        .FirstOrDefault(p => p.link_id == myPayload?.added_by);
                    GroupUsers = string.Join(", ", new[] { firstParticipant?.user_name }
                        .Where(name => !string.IsNullOrEmpty(name)).Concat(inCallParticipants
                        .Where(p => p.link_id != myPayload?.added_by)
                        .GroupBy(p => p.link_id)
                        .Select(s => s.First().user_name)));
                    // Uses the room id already taken from the MQTT status by GetRoomResponse, with
                    // no team id.
                    await CreateLordezoRoom(RoomResponse.RoomId, null);
                    // Marks the room as pending so a decline from elsewhere can be matched against
                    // it; EndCall, CallRejected and a decline before pickup clear both values.
                    _globalMqtt.IsDeclined = true;
                    _globalMqtt.RoomId = RoomResponse.RoomId;
                    // Devices and config are prepared for this call's type before Janus starts, so
                    // media setup uses the selected devices.
                    InitDeviceList(mqttStatus?.call_type == "video");
                    ReadConfig();
                    SelectDevices();
                    await InitiateJanus();
                    await UpdateStatusViaMQTT("Ringing", RoomResponse.RoomId);

                    // With more than one other participant, the group view is shown without an
                    // avatar. Otherwise the single caller's avatar is shown.
                    if (inCallParticipants.Count > 1)
                    {
                        ShowIncomingCallView(GroupUsers, null, mqttStatus.call_type, true);
                    }
                    else
                    {
                        ShowIncomingCallView(GroupUsers, inCallParticipants[0].avatar, mqttStatus.call_type, false);
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure during setup resets the call variables, clears the participants and
                // releases Janus, so the next incoming call starts from a clean state.
                Log.Information(exc.Message, callerName: nameof(InitiateIncomingCall));
                InitializeCallRelatedVariables();
                ClearCollection();
                DisposeJanus();
            }
        }
        #endregion Incoming Call
        #region Handle Pickup

        private async void IncomingCallAccepted()
        {
            try
            {
                // Does nothing if the call was reset or ended before it was accepted.
                if (IsInACall)
                {
                    IsGroup = false;
                    IsCallEnded = false;
                    Log.Information("Incoming Call ACCEPTED.", callerName: nameof(IncomingCallAccepted));
                    ShowUI(true);
                    // The avatar is chosen by user id and the name by link id, each from the first
                    // participant that is not this user.
                    CallerProfileUrl = VideoViewModels.FirstOrDefault(w => w.UserId != _userArg.pwaUserId)?.AvatarUrl;
                    CallerName = VideoViewModels.FirstOrDefault(w => w.LinkId != _userArg.pwaLinkId)?.UserName;
                    CallerInfo = CallerName;
                    // Joins the audio room with the current mute state. The camera is switched
                    // only for video calls where a camera is available.
                    _audioBridgeService.JoinToAudioRoom(Caller, IsAudioMuted);
                    if (IsVideoCall && CameraAvailable) // if camera is not available, video will not be published
                    {
                        await _videoRoomService.ChangeVideoCameraDevice(SelectedCameraDevice);
                    }
                }
            }
            catch (Exception exc)
            {
                // A failure while accepting triggers the same reset as a failed incoming-call
                // setup.
                Log.Information(exc.Message, callerName: nameof(IncomingCallAccepted));
                InitializeCallRelatedVariables();
                ClearCollection();
                DisposeJanus();
            }
        }
        #endregion Handle Pickup
    }
}
