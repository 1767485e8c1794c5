/*
 * Holds the display state of one call participant's tile: ids, name, avatar, the remote video
 * bitmap, and audio, video and talking flags that a view binds to through ReactiveUI change
 * notifications. Most setters only store and notify; a few also adjust their value: Status blanks
 * out "DECLINED", DeviceType also notifies IsIosDevice, and StartTimer backdates TimerStart so
 * that an elapsed time can be worked out from it. Dispose releases the current video bitmap.
 */
using System;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using Comm.Net.Interfaces;
using Comm.Net.Models;

namespace Comm.Net.ViewModels;
public class VideoViewModel : ReactiveObject, IAudioStatus, IDisposable
{
    public int Sequence { get; set; }
    public string? LinkId { get; set; }
    public string? UserId { get; set; }
    public string? WebUserId { get; set; }
    public bool IsSubscribed { get; set; }
    public bool IsPublisher { get; set; }
    public string? OriginalStatus { get; set; }
    private Bitmap? _remoteVideo;
    private long? _pluginId;
    private long? _pubId;
    private bool _isTalking = false;
    private bool _isAudioMuted = false;
    private bool _isNotMutedNotTalking = false;
    private bool _isNotSelf = false;
    private string? _userName;
    private bool _isVideoCall = false;
    private bool _isScreenShare = false;
    private string _status = string.Empty;
    private DeviceType _deviceType;

    private string? _avatarUrl;
    private bool _publishingVideo = false;

    public DeviceType DeviceType
    {
        get => _deviceType;
        set
        {
            // IsIosDevice is notified together with DeviceType, so bindings re-read it whenever
            // the device type changes.
            this.RaiseAndSetIfChanged(ref _deviceType, value);
            this.RaisePropertyChanged(nameof(IsIosDevice));
        }
    }

    public bool IsIosDevice
    {
        get => false;          // JANUS does not have IOS / Android so cannot tell
    }

    public string? AvatarUrl
    {
        get => _avatarUrl;
        set => this.RaiseAndSetIfChanged(ref _avatarUrl, value);
    }

    /// <summary>
    /// Video starts muted and audio unmuted until the owner sets them.
    /// </summary>
    private bool _isVideoMuted = true;
    public bool IsVideoMuted
    {
        get => _isVideoMuted;
        set => this.RaiseAndSetIfChanged(ref _isVideoMuted, value);
    }

    public bool PublishingVideo
    {
        get => _publishingVideo;
        set => this.RaiseAndSetIfChanged(ref _publishingVideo, value);
    }

    #region Properties

    public Bitmap? RemoteVideo
    {
        get => _remoteVideo;
        set => this.RaiseAndSetIfChanged(ref _remoteVideo, value);
    }

    public long? PluginId
    {
        get => _pluginId;
        set => this.RaiseAndSetIfChanged(ref _pluginId, value);
    }
    public long? PublisherId
    {
        get => _pubId;
        set => this.RaiseAndSetIfChanged(ref _pubId, value);
    }

    /// <summary>
    /// Starts at 0 rather than null, so there is a number to compare before any talking has been
    /// recorded.
    /// </summary>
    private long? _lastTalkingTime = 0;
    public long? LastTalkingTime
    {
        get => _lastTalkingTime;
        set => this.RaiseAndSetIfChanged(ref _lastTalkingTime, value);
    }
    
    public bool IsTalking
    {
        get => _isTalking;
        set => this.RaiseAndSetIfChanged(ref _isTalking, value);
    }

    private bool _isAudioCall = true;

    public bool IsAudioMuted
    {
        get => _isAudioMuted;
        set => this.RaiseAndSetIfChanged(ref _isAudioMuted, value);
    }

    public bool IsNotMutedNotTalking
    {
        get => _isNotMutedNotTalking;
        set => this.RaiseAndSetIfChanged(ref _isNotMutedNotTalking, value);
    }

    public bool IsNotSelf
    {
        get => _isNotSelf;
        set => this.RaiseAndSetIfChanged(ref _isNotSelf, value);
    }    
    
    public bool IsScreenShare
    {
        get => _isScreenShare;
        set => this.RaiseAndSetIfChanged(ref _isScreenShare, value);
    }

    public string Status
    {
        get => _status;
        set
        {
            // "DECLINED" is stored as an empty string, so a tile that is set to it shows no status
            // text; every other value is stored as given.
            if (value == "DECLINED")
            {
                value = string.Empty;
            }
            this.RaiseAndSetIfChanged(ref _status, value);
        }
    }
    public string? UserName
    {
        get => _userName;
        set => this.RaiseAndSetIfChanged(ref _userName, value);
    }

    public bool IsAudioCall
    {
        get => _isAudioCall;
        set => this.RaiseAndSetIfChanged(ref _isAudioCall, value);
    }

    public bool IsVideoCall
    {
        get => _isVideoCall;
        set => this.RaiseAndSetIfChanged(ref _isVideoCall, value);
    }

    /// <summary>
    /// WebUserId wins whenever it is set; for example, a WebUserId of "w1" with a UserId of "u1"
    /// gives "w1", and a null WebUserId gives "u1".
    /// </summary>
    public string? AvailableId => WebUserId ?? UserId;

    private bool? _ownerAudioPref = true;
    public bool? OwnerAudioPref  // true - everyone can talk;  false - only talk as assigned
    {
        get => _ownerAudioPref;
        set => this.RaiseAndSetIfChanged(ref _ownerAudioPref, value);
    }

    public void NotifyAvatarUpdated()
    {
        this.RaisePropertyChanged(nameof(AvatarUrl));
    }
    #endregion Properties

    /// <summary>
    /// Starts this tile's call clock at the duration (seconds) the room status reports for it.
    /// </summary>
    public DateTimeOffset TimerStart { get; private set; }
    /// <summary>
    /// The start is moved back by the reported duration: with a duration of 90, TimerStart is 90
    /// seconds before now, so the time elapsed since TimerStart reads 1:30 straight away.
    /// </summary>
    public void StartTimer(long duration) => TimerStart = DateTimeOffset.Now.AddSeconds(-duration);

    public void Dispose()
    {
        // The bitmap is disposed before the property is cleared, and the null assignment notifies
        // bound views that the image is gone.
        RemoteVideo?.Dispose();
        RemoteVideo = null;
    }
}
