/*
 * View model behind the call window, bridging bound properties and commands, device notifications,
 * messenger messages and call services. The constructor registers for three message types, builds
 * the participant collections and wires their change handlers, then runs its setup steps in a
 * fixed order, ending with a background MQTT connection and the TCP server start. Bindable
 * properties share one pattern: RaiseAndSetIfChanged stores the value and raises PropertyChanged
 * only when it differs. The audio device manager (chosen per OS) and the camera device manager
 * raise events. During a live call, audio events may switch the audio bridge input between the
 * selected device and the system default; camera events re-run the availability check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lordezo.Wrapper.Models;
using Lordezo.Wrapper;
using Lordezo.Wrapper.Services;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using SIPSorceryMedia.FFmpeg;
using Comm.Net.Utility;
using Comm.Net.CommNetCoreServer;
using NetCoreServer;
using YamlDotNet.Core;
using Comm.Net.Configuration;
using Comm.Net.Interfaces;
using Comm.Net.Services;
using Comm.Net.Models;
using Comm.Net.Messages;
using Comm.Net.Views;
using System.Timers;
using System.Net.Http;
using DynamicData;
using CSharp.WebRTC.Interfaces;
using MsBox.Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using FuzzySharp;
using SIPSorceryMedia.Abstractions;
using AudioDevice;
using System.Runtime.InteropServices;
using System.Net.Http.Headers;
using Avalonia.Media.Imaging;
using Alpha.Logging;
using MQTT.Client;
using ReactiveUI;
using Comm.Net.ViewModels;

namespace Comm.Net.ViewModels;

public partial class AudioCallViewModel : ViewModelBase, IVideoCall, IAudioCall, IDisposable, IAudioStatus,
    IRecipient<OpenSettingsMessage>, IRecipient<IncomingCallMessage>, IRecipient<ScreenConfigMessage>
{
    public ReactiveCommand<Unit, Unit> MuteCommand { get; set; }
    public ReactiveCommand<Unit, Unit> VideoMuteCommand { get; set; }
    public ReactiveCommand<Unit, Unit> ScreenShareCommand { get; set; }
    public ReactiveCommand<Unit, Unit> ShowConfigCommand { get; set; }
    public ReactiveCommand<Unit, Unit> EndCallCommand { get; set; }
    public ReactiveCommand<Unit, Unit> ShowPopupCommand { get; set;}
    public ReactiveCommand<Unit, Unit> ShowBannerCommand { get; set;}
    public ReactiveCommand<Unit, Unit> CloseBannerCommand { get; set;}
    public ReactiveCommand<Unit, Unit> ShowParticipantsCommand { get; set;}
    public ReactiveCommand<Unit, Unit> ToggleParticipantsListCommand { get; set;}
    public ReactiveCommand<Unit, Unit> CloseParticipantsCommand { get; set;}
    public ReactiveCommand<Unit, Unit> CopyUrlCommand { get; set;}
    /// <summary>
    /// Unlike the other commands this one takes a string parameter and its output type is Task, so
    /// each execution yields a task value that observers receive rather than a completed unit.
    /// </summary>
    public ReactiveCommand<string, Task> RemoveParticipantCommand { get; set;}
    public ReactiveCommand<Unit, Unit> OpenInBrowserCommand { get; set;}
    public ReactiveCommand<Unit, Unit> OpenCallInBrowserCommand { get; set;}
    public ReactiveCommand<Unit, Unit> HomePageCommand { get; set;}
    public ReactiveCommand<Unit, Unit> PreviousPageCommand { get; set;}
    public ReactiveCommand<Unit, Unit> NextPageCommand { get; set;}

    private SelectScreenWindowViewModel _selectScreenWindowViewModel;
    private SettingWindow _settingWindow;
    private const int MAX_PARTICIPANT_TO_SHOW = 6;

    /// <summary>
    /// VideoViewModels and GridParticipants get CollectionChanged handlers in the constructor
    /// before anything is added; ParticipantListModels has no handler attached here.
    /// </summary>
    public ObservableCollection<VideoViewModel> VideoViewModels { get; set; }
    public ObservableCollection<VideoViewModel> ParticipantListModels { get; set; }
    public ObservableCollection<VideoViewModel> GridParticipants { get; set; }

    private List<string> _participantShouldBeInGrid = new();

    /// <summary>
    /// Stays null until RegisterDeviceChangeEvent runs; HandleAudioInputDeviceChange dereferences
    /// it with the null-forgiving operator, which relies on the constructor having called
    /// RegisterDeviceChangeEvent before any device event can arrive.
    /// </summary>
    private IDeviceManager? _deviceManager;
    private ServiceManager? _globalLordezoService;
    private Grid _participantPanel;
    private Grid _shareGrid;
    
    /// <summary>
    /// Field initializers run before the constructor body, so the configuration file is read before
    /// any message registration or setup step.
    /// </summary>
    private Config? _config = ConfigLoader.LoadConfigFile();
    /// <summary>
    /// Holds whatever list Globals.IceServers refers to at construction time; a later reassignment
    /// of the global is not seen here.
    /// </summary>
    private readonly List<RTCIceServer>? _iceServers = Globals.IceServers;
    private MqttConfiguration? _mqttConfig;
    private MqttService? _globalMqtt;
    private string? _lordezoCallInitiated = string.Empty;
    private string _relayTopicUpstream = string.Empty;
    private string _relayTopicDownstream = string.Empty;
    private string _callEventTopic = string.Empty;
    /// <summary>
    /// One Random instance per view model, so repeated draws come from a single seeded sequence
    /// instead of new instances created close together.
    /// </summary>
    private readonly Random _random = new();
    
        
    private readonly ProfilePictureDownloadService _profilePictureDownloadService;
    
    private VideoViewModel? _pubViewModel;
    
    /// <summary>
    /// Dereferenced with the null-forgiving operator in HandleAudioInputDeviceChange; that path is
    /// only reached when IsAudioWebRTCUp is true.
    /// </summary>
    private AudioBridgeService? _audioBridgeService;
    private VideoRoomService? _videoRoomService;
    private int _groupCallDuration = 0;
    private System.Timers.Timer? _groupCallTimer;
    private System.Timers.Timer? _callDurationTimer;
    private System.Timers.Timer? _ringtoneTimer;
    private System.Timers.Timer? _busyTimer;


    private CallAccessToken? _callAccessToken;
    
    private Sharp.Janus.Client.AbstractClasses.JanusTransport? _webSocketTransport;
    private Sharp.Janus.Client.JanusClient? _janusClient;
    private Sharp.Janus.Client.JanusSession? _janusSession; // Session instance created for specific token.

    private CallArgument _userArg;
    private bool _isAudioCall = true;
    private string _callTime = string.Empty;
    private int _participantGridColumnCount = 1;
    private int _participantGridRowCount =1;
    private int _participantScreenShareGridRowCount =1;

    /// <summary>
    /// Static, so the camera list is shared by every instance of this view model rather than held
    /// per call.
    /// </summary>
    private static List<Camera> _cameras;
    private bool _cameraAvailable = true;
    private string _cameraDeviceName = string.Empty;
    private IncomingCallView? _incomingCallView;
    
    private int _callDuration;
    private int _ringtoneTime;
    private int _busyTime;
    private bool _isPlayingBusy;
    
    
    private CommNetServer? _commNetServer; // tcp webview server
    //MainWindows UI data binding
    private string? _groupShareUrl;
    
    private string _statusMessage = string.Empty;
    private bool _showInTaskbar = true;

    private Bitmap? _screenShareFeed;
        
    private long _videoRoomRoomId = 0;
    private string _callee;
    
    private long _caller = 0;
    private bool _isAudioMuted;
    private bool _isVideoMuted;
    private bool _isTalking;
    private bool _isNotMutedNotTalking;
    private bool _isVideoEnable = true;
    private bool _isLocalScreenShareOff = true;
    private bool _isAudioWebRTCUp;
    private bool _isVideoWebRTCUp;
    private bool _isAudioMediaUp;
    private bool _isVideoMediaUp;
    private bool _isJanusSessionCreated;
    
    private List<string> _listOfCameras;
    private List<string> _sdlInputDevices;
    private List<string> _sdlOutputDevices;
    private string _audioInputDeviceName;
    private string _audioOutputDeviceName;
    private bool _isShowBanner;
    private string? _meetingUrl;
    private bool _isShowParticipants;
    private int _minimumItemDimension = 300;

    private VideoViewModel? _selectedParticipant;
    private bool _isCallConnected;
    private bool _anyoneCanTalk;
    private bool _isShowErrorPopup;
    private string? _groupUsers;

    private bool _isSharingScreen;
    private string? _messageId;
    private string? _groupIdForRelay;
    private PaginationInfo _paginationInfo = new PaginationInfo();
    private bool _isMicAvailable;
    private bool _isCallEnded;
    private string? _lastCallDuration;
    private string _myProfileUrl;
    private string _callerProfileUrl;
    private string _callerName;
    private string _callerInfo;
    private bool _isGroup;

    private CallInfo? _currentCall;
    private bool _isCameraInUse;
    private int? _totalUniqueParticipants;
    private string _roomType;
    /// <summary>
    /// Initial and maximum count of one, so at most one caller can hold it at a time; a second
    /// WaitAsync waits until Release.
    /// </summary>
    private SemaphoreSlim _semaphore = new(1, 1);

    private readonly object _videoViewModelsLock = new();
    
    private bool _isAllowedScreenShare = true;

    /// <summary>
    /// The setup order matters. Device lists are filled before SelectDevices picks among them, and
    /// device change notifications are registered only after the first list is built, matching the
    /// refresh-then-select order the audio handler uses. The MQTT connection starts on a thread
    /// pool task without being awaited, so StartCommNetTcpServer runs while that connection may
    /// still be in progress.
    /// </summary>
    public AudioCallViewModel(string[] args)
    {
        // The cast makes each call bind to the Register overload for that one message type. The
        // messenger holds the view model only weakly, so registration alone does not keep it
        // alive.
        WeakReferenceMessenger.Default.Register(this as IRecipient<IncomingCallMessage>);
        WeakReferenceMessenger.Default.Register(this as IRecipient<OpenSettingsMessage>);
        WeakReferenceMessenger.Default.Register(this as IRecipient<ScreenConfigMessage>);

        VideoViewModels = new ObservableCollection<VideoViewModel>();
        VideoViewModels.CollectionChanged += VideoViewModels_CollectionChanged;
        ParticipantListModels = new ObservableCollection<VideoViewModel>();
        GridParticipants = new ObservableCollection<VideoViewModel>();
        GridParticipants.CollectionChanged += GridParticipants_CollectionChanged;
        _profilePictureDownloadService = new ProfilePictureDownloadService();
        // Subscribed before any setup step runs, so downloads started during initialization are
        // already reported to the handler.
        _profilePictureDownloadService.ProfilePictureDownloaded += ProfilePictureDownloadService_Downloaded;
        
        InitializeVariables();
        ParseArguments(args);
        RegisterCommands();
        InitDeviceList(false);
        RegisterDeviceChangeEvent();
        SelectDevices();
        CheckDeviceConfiguration();
        CreateGlobalLordezoService();
        // The returned task is discarded, so the constructor neither waits for the connection nor
        // sees exceptions thrown inside it.
        _ = Task.Run(() => ConnectToGlobalMQTT());
        
        StartCommNetTcpServer();
    }

    public int CallDirection { get; set; }
    
    public int RequestedCallType { get; set; }
    
    /// <summary>
    /// The plain auto-properties in this block raise no change notification, so the view is not
    /// updated when they change; they only hold state for the code.
    /// </summary>
    private bool IsVideoDeviceChanged { get; set; } = false;
    public ISingleViewApplicationLifetime? SingleView { get; set; }
    /// <summary>
    /// Together with IsAudioWebRTCUp and the settings window state, this flag decides whether
    /// OnAudioDeviceChanged does more than log.
    /// </summary>
    private bool IsInACall { get; set; }
    private bool IsCallInitiatedByMe { get; set; }
    
    private bool IsAlwaysOn{ get; set; }
    
    private bool UpdatingCameraAvailability { get; set; } = false;
    public bool IsVideoCall { get; set; }
    public bool IsInAudioRoom { get; set; }
    public bool IsInVideoRoom { get; set; }
    public bool IsAudioOfferSend { get; set; }
    public bool IsVideoOfferSend { get; set; }
    public bool IsCallDurationCalculationStarted { get; set; }
    public CreateRoomResponse? RoomResponse { get; set; }

    /// <summary>
    /// Zero is the initial value before any room id is assigned.
    /// </summary>
    public long AudioBridgeRoomId { get; set; } = 0;

    /// <summary>
    /// RaiseAndSetIfChanged compares the old and new values and raises PropertyChanged only when
    /// they differ, so assigning the same bitmap again leaves the view untouched.
    /// </summary>
    public Bitmap? ScreenShareFeed
    {
        get => _screenShareFeed;
        set => this.RaiseAndSetIfChanged(ref _screenShareFeed, value);
    }

    public bool IsAudioCall
    {
        get => _isAudioCall;
        set => this.RaiseAndSetIfChanged(ref _isAudioCall, value);
    }
    
    public string CallTime
    {
        get => _callTime;
        set => this.RaiseAndSetIfChanged(ref _callTime, value);
    }

    public int ParticipantGridColumnCount
    {
        get => _participantGridColumnCount;
        set => this.RaiseAndSetIfChanged(ref _participantGridColumnCount, value);
    }
    
    public int ParticipantGridRowCount
    {
        get => _participantGridRowCount;
        set => this.RaiseAndSetIfChanged(ref _participantGridRowCount, value);
    }
    
    public int ParticipantScreenShareGridRowCount
    {
        get => _participantScreenShareGridRowCount;
        set => this.RaiseAndSetIfChanged(ref _participantScreenShareGridRowCount, value);
    }


    public long VideoRoomRoomId
    {
        get => _videoRoomRoomId;
        set => this.RaiseAndSetIfChanged(ref _videoRoomRoomId, value);
    }

    public string Callee
    {
        get => _callee;
        set => this.RaiseAndSetIfChanged(ref _callee, value);
    }

    public long Caller
    {
        get => _caller;
        set => this.RaiseAndSetIfChanged(ref _caller, value);
    }

    public bool IsAudioMuted
    {
        get => _isAudioMuted;
        set => this.RaiseAndSetIfChanged(ref _isAudioMuted, value);
    }

    public bool IsVideoMuted
    {
        get => _isVideoMuted;
        set
        {
            this.RaiseAndSetIfChanged(ref _isVideoMuted, value);
        }
    }

    public bool CameraAvailable
    {
        get => _cameraAvailable;
        set
        {
            this.RaiseAndSetIfChanged(ref _cameraAvailable, value);
        }
    }

    public bool IsTalking
    {
        get => _isTalking;
        set => this.RaiseAndSetIfChanged(ref _isTalking, value);
    }

    public bool IsNotMutedNotTalking
    {
        get => _isNotMutedNotTalking;
        set => this.RaiseAndSetIfChanged(ref _isNotMutedNotTalking, value);
    }

    public bool IsAudioWebRTCUp
    {
        get => _isAudioWebRTCUp;
        set => this.RaiseAndSetIfChanged(ref _isAudioWebRTCUp, value);
    }

    public bool IsVideoWebRTCUp
    {
        get => _isVideoWebRTCUp;
        set => this.RaiseAndSetIfChanged(ref _isVideoWebRTCUp, value);
    }

    public bool IsAudioMediaUp
    {
        get => _isAudioMediaUp;
        set => this.RaiseAndSetIfChanged(ref _isAudioMediaUp, value);
    }

    public bool IsVideoMediaUp
    {
        get => _isVideoMediaUp;
        set => this.RaiseAndSetIfChanged(ref _isVideoMediaUp, value);
    }

    public bool IsJanusSessionCreated
    {
        get => _isJanusSessionCreated;
        set => this.RaiseAndSetIfChanged(ref _isJanusSessionCreated, value);
    }

    public List<string> ListOfCameraDevice
    {
        get => _listOfCameras;
        set => this.RaiseAndSetIfChanged(ref _listOfCameras, value);
    }

    /// <summary>
    /// RaiseAndSetIfChanged returns the incoming value even when nothing changed, so IsMicAvailable
    /// is recomputed on every non-null assignment. A two-entry list sets it true and an empty list
    /// sets it false. Assigning null skips the block and leaves IsMicAvailable at its previous
    /// value.
    /// </summary>
    public List<string> ListOfAudioInputDevice
    {
        get => _sdlInputDevices;
        set
        {
            if (this.RaiseAndSetIfChanged(ref _sdlInputDevices, value) != null)
            {
                IsMicAvailable = value != null && value.Count > 0;
            }
        }
    }

    public List<string> ListOfAudioOutputDevice
    {
        get => _sdlOutputDevices;
        set => this.RaiseAndSetIfChanged(ref _sdlOutputDevices, value);
    }

    public string SelectedAudioInputDevice
    {
        get => _audioInputDeviceName;
        set => this.RaiseAndSetIfChanged(ref _audioInputDeviceName, value);
    }

    public string SelectedAudioOutputDevice
    {
        get => _audioOutputDeviceName;
        set => this.RaiseAndSetIfChanged(ref _audioOutputDeviceName, value);
    }

    public string SelectedCameraDevice
    {
        get => _cameraDeviceName;
        set => this.RaiseAndSetIfChanged(ref _cameraDeviceName, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    public bool ShowInTaskbar
    {
        get => _showInTaskbar;
        set => this.RaiseAndSetIfChanged(ref _showInTaskbar, value);
    }
    
    public bool IsShowBanner
    {
        get => _isShowBanner;
        set => this.RaiseAndSetIfChanged(ref _isShowBanner, value);
    }
    
    public string? MeetingUrl
    {
        get => _meetingUrl;
        set => this.RaiseAndSetIfChanged(ref _meetingUrl, value);
    }
    
    public bool IsShowParticipants
    {
        get => _isShowParticipants;
        set => this.RaiseAndSetIfChanged(ref _isShowParticipants, value);
    }
    
    public VideoViewModel? SelectedParticipant
    {
        get => _selectedParticipant;
        set => this.RaiseAndSetIfChanged(ref _selectedParticipant, value);
    }
    
    public bool IsCallConnected
    {
        get => _isCallConnected;
        set => this.RaiseAndSetIfChanged(ref _isCallConnected, value);
    }
    
    public bool AnyoneCanTalk
    {
        get => _anyoneCanTalk;
        set => this.RaiseAndSetIfChanged(ref _anyoneCanTalk, value);
    }
    
    public bool IsShowErrorPopup
    {
        get => _isShowErrorPopup;
        set => this.RaiseAndSetIfChanged(ref _isShowErrorPopup, value);
    }

    public string? GroupUsers
    {
        get => _groupUsers;
        set => this.RaiseAndSetIfChanged(ref _groupUsers, value);
    }
    
    public bool IsVideoEnable
    {
        get => _isVideoEnable;
        set
        {
            this.RaiseAndSetIfChanged(ref _isVideoEnable, value);
        }
    }
    
    public bool IsLocalScreenShareOff
    {
        get => _isLocalScreenShareOff;
        set
        {
            this.RaiseAndSetIfChanged(ref _isLocalScreenShareOff, value);
        }
    }
    
    public bool IsSharingScreen
    {
        get => _isSharingScreen;
        set => this.RaiseAndSetIfChanged(ref _isSharingScreen, value);
    }

    public int MinimumItemDimension
    {
        get => _minimumItemDimension;
        set => this.RaiseAndSetIfChanged(ref _minimumItemDimension, value);
    }

    public PaginationInfo PaginationInfo
    {
        get => _paginationInfo;
        set => this.RaiseAndSetIfChanged(ref _paginationInfo, value);
    }

    public string? MessageId
    {
        get => _messageId;
        set => this.RaiseAndSetIfChanged(ref _messageId, value);
    }
    public string? GroupIdForRelay
    {
        get => _groupIdForRelay;
        set => this.RaiseAndSetIfChanged(ref _groupIdForRelay, value);
    }

    public bool IsMicAvailable
    {
        get => _isMicAvailable;
        set => this.RaiseAndSetIfChanged(ref _isMicAvailable, value);
    }

    public bool IsCallEnded
    {
        get => _isCallEnded;
        set => this.RaiseAndSetIfChanged(ref _isCallEnded, value);
    }

    public string? LastCallDuration
    {
        get => _lastCallDuration;
        set => this.RaiseAndSetIfChanged(ref _lastCallDuration, value);
    }

    public string? MyProfileUrl
    {
        get => _myProfileUrl;
        set => this.RaiseAndSetIfChanged(ref _myProfileUrl, value);
    }

    public string? CallerProfileUrl
    {
        get => _callerProfileUrl;
        set => this.RaiseAndSetIfChanged(ref _callerProfileUrl, value);
    }

    /// <summary>
    /// Names longer than 25 characters are cut to their first 24 characters plus "...". A
    /// 30-character name becomes 27 characters, while a name of exactly 25 is stored unchanged. The
    /// shortened text is what gets compared and stored, so the full name is not kept here.
    /// </summary>
    public string? CallerName
    {
        get => _callerName;
        set 
        {
            if (value != null && value.Length > 25)
            {
                value = value[..24] + "...";
            }
            this.RaiseAndSetIfChanged(ref _callerName, value); 
        }
    }

    public string? CallerInfo
    {
        get => _callerInfo;
        set => this.RaiseAndSetIfChanged(ref _callerInfo, value);
    }

    public bool IsGroup
    {
        get => _isGroup;
        set => this.RaiseAndSetIfChanged(ref _isGroup, value);
    }
    
    public CallInfo? CurrentCall
    {
        get => _currentCall;
        set => this.RaiseAndSetIfChanged(ref _currentCall, value);
    }

    public bool IsCameraInUse
    {
        get => _isCameraInUse;
        set => this.RaiseAndSetIfChanged(ref _isCameraInUse, value);
    }
    public int? TotalUniqueParticipants
    {
        get => _totalUniqueParticipants;
        set => this.RaiseAndSetIfChanged(ref _totalUniqueParticipants, value);
    }
    public string? RoomType
    {
        get => _roomType;
        set => this.RaiseAndSetIfChanged(ref _roomType, value);
    }
    public bool IsAllowedScreenShare
    {
        get => _isAllowedScreenShare;
        set => this.RaiseAndSetIfChanged(ref _isAllowedScreenShare, value);
    }

    /// <summary>
    /// The audio manager is picked by operating system: NDeviceManager on Windows and AudioManager
    /// elsewhere. The assignment also gives _deviceManager the value later used to look up the
    /// default input device. For audio the notification client is registered before the handler is
    /// attached; for video the handler is attached first. The video manager lives only in a local
    /// variable, and the event subscription is the only link this method keeps to it.
    /// </summary>
    private void RegisterDeviceChangeEvent()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _deviceManager = new NDeviceManager();
        }
        else
        {
            _deviceManager = new AudioManager();
        }

        _deviceManager.RegisterNotificationClient();
        _deviceManager.DeviceChanged += OnAudioDeviceChanged;
        
        var videoDeviceManager = new VideoDeviceManager();
        videoDeviceManager.DeviceChanged += CameraManager_DeviceChanged;
        videoDeviceManager.RegisterNotificationClient();
    }

    /// <summary>
    /// An async void event handler: the device manager raising the event does not wait for
    /// UpdateCameraAvailability to finish, so several quick device changes can overlap.
    /// </summary>
    private async void CameraManager_DeviceChanged(object? sender, DeviceInfoArgs e)
    {
        Log.Information($"Camera device changed event fired: " +
         $"{e.DeviceName} ({e.DeviceType}) has changed. " +
         $"Status: {e.DeviceState}", nameof(CameraManager_DeviceChanged));
        await UpdateCameraAvailability();
    }

    /// <summary>
    /// Outside a call, without a live audio WebRTC connection, or while the settings window is
    /// open, the event is only logged. Inside a call, input and output events go to separate
    /// handlers, and the DeviceType value selects at most one of the two branches.
    /// </summary>
    private void OnAudioDeviceChanged(object? sender, DeviceInfoArgs e)
    {
        Log.Information($"Audio device changed event fired: " +
         $"{e.DeviceName} ({e.DeviceType}) has changed. " +
         $"Status: {e.DeviceState}, IsDefault: {e.IsDefault}\n", nameof(OnAudioDeviceChanged));
        
        if (IsInACall && IsAudioWebRTCUp && !SettingWindowViewModel.IsOpen)
        {
            Log.Information("Audio Device Changed. Sending Offer to Janus Server.", nameof(OnAudioDeviceChanged));
            // The device lists are refreshed before the selection is checked, so the handlers
            // below compare against what is plugged in now rather than the list from call start;
            // a removal keeps the selection, so the call can leave the removed device (and come
            // back to it when it returns).
            if (e.DeviceState != AudioDeviceState.NotPresent)
            {
                // Skipped when the device is NotPresent, so after an unplug
                // SelectedAudioInputDevice still names the removed device and
                // HandleAudioInputDeviceChange can still match it.
                InitDeviceList(false);
                SelectDevices();
            }
            if (e.DeviceType == AudioDevice.DeviceType.AudioInput)
            {
                HandleAudioInputDeviceChange(e);
            }

            if (e.DeviceType == AudioDevice.DeviceType.AudioOutput)
            {
                HandleAudioOutputDeviceChange(e);
            }
        }
    }
    
    /// <summary>
    /// Acts only when the event names the currently selected input device; events for other devices
    /// and states other than NotPresent and Active are ignored. On NotPresent the bridge moves to
    /// the system default input if one is reported. On Active the bridge moves back to the listed
    /// name that matches the selection.
    /// </summary>
    private void HandleAudioInputDeviceChange(DeviceInfoArgs e)
    {
        if(SelectedAudioInputDevice.IsStringMatched(e.DeviceName))
        {
            if (e.DeviceState == AudioDeviceState.NotPresent)
            {
                Log.Information("Selected Audio Input Device (" + e.DeviceName + ") has been unplugged.",
                    nameof(HandleAudioInputDeviceChange));
                // An empty or null result means no default is reported; the bridge input is then
                // left unchanged instead of being switched to nothing.
                string defaultInputDevice = _deviceManager!.GetDefaultAudioInputDevice();
                if (!string.IsNullOrEmpty(defaultInputDevice))
                {
                    Log.Information("New Default Audio Input Device: " + defaultInputDevice,
                        nameof(HandleAudioInputDeviceChange));
                    _audioBridgeService!.ChangeAudioInputDevice(defaultInputDevice);
                }
            }

            if (e.DeviceState == AudioDeviceState.Active)
            {
                Log.Information("Selected Audio Input Device " + SelectedAudioInputDevice + " is Active.", nameof(HandleAudioInputDeviceChange));
                // The lists were refreshed just before this call in OnAudioDeviceChanged, so the
                // lookup searches the devices present now, including the one that became active.
                var defaultInput = GetInputDeviceName();
                if (defaultInput != null)
                {
                    Log.Information("New Default Audio Input Device: " + defaultInput,
                        nameof(HandleAudioInputDeviceChange));
                    _audioBridgeService!.ChangeAudioInputDevice(defaultInput);
                }
            }
        }
    }
    
    /// <summary>
    /// Returns the first entry in ListOfAudioInputDevice that contains SelectedAudioInputDevice as
    /// a case-sensitive substring, or null when none does. With the selection "USB Mic" and the
    /// list ["Speakers", "Headset (USB Mic)"], the result is "Headset (USB Mic)". When several
    /// entries contain the selection, list order decides.
    /// </summary>
    private string? GetInputDeviceName()
    {
        var matchedInputDevice = ListOfAudioInputDevice.FirstOrDefault(s => s.Contains(SelectedAudioInputDevice));
        if (matchedInputDevice != null)
        {
            return matchedInputDevice;
        }

        return null;
    }
}
