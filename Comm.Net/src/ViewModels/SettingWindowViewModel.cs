/*
 * Lists the machine's cameras, audio inputs and audio outputs for a settings view, preselects
 * entries from the saved device configuration, previews the chosen camera and saves choices back.
 * The constructor loads the config, creates the platform audio device manager, fills the three
 * lists and then runs the selection pass. The manager supplies the default audio device names and
 * raises change notifications, which rebuild the affected audio list while IsOpen is set. Saving a
 * choice writes the name, without the "Default - " label, into the shared config object; audio
 * saves also raise their change event, while the camera event is raised only from Close. Camera
 * frames arrive through the capture device's event and replace LocalVideo one bitmap at a time.
 */
using Alpha.Logging;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using AudioDevice;
using Comm.Net.Configuration;
using Comm.Net.Models;
using Comm.Net.Utility;
using CommunityToolkit.Mvvm.Input;
using CSharp.WebRTC.FFmpeg.CrossPlatform.Integration;
using CSharp.WebRTC.FFmpeg.CrossPlatform.Integration.Extensions;
using CSharp.WebRTC.Interfaces;
using ReactiveUI;
using SIPSorceryMedia.FFmpeg;
using SIPSorceryMedia.SDL2;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Comm.Net.ViewModels;

public class SettingWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Static, so it is shared by every instance; OnAudioDeviceChanged rebuilds the lists only
    /// while it is true, and Close sets it back to false.
    /// </summary>
    public static bool IsOpen { get; set; }

    private bool _isMainWindow;
    private Config _config;
    /// <summary>
    /// Static result of the last camera enumeration, shared across instances; SelectCamera and
    /// GetVideoPath do nothing with cameras while it is null.
    /// </summary>
    private static List<Camera> _cameras;
    private DeviceInfo _selectedCameraDevice;
    private DeviceInfo _selectedAudioInputDevice;
    private DeviceInfo _selectedAudioOutputDevice;
    private string _statusMessage = string.Empty;
    private List<DeviceInfo> _listOfCameras = [];
    private ObservableCollection<DeviceInfo> _sdlInputDevices = [];
    private ObservableCollection<DeviceInfo> _sdlOutputDevices = [];
    private Bitmap? _localVideo;
    /// <summary>
    /// The device config last written by an Update method; the change events pass this object to
    /// their handlers.
    /// </summary>
    private DeviceConfig _deviceConfig = new();
    private VideoCaptureDevice? _videoSource;
    private IDeviceManager? _deviceManager;
    private bool _isToggled;
    private Stretch _videoStretchMode = Stretch.Uniform;
    public List<DeviceInfo> ListOfCameraDevice
    {
        get => _listOfCameras;
        set => this.RaiseAndSetIfChanged(ref _listOfCameras, value);
    }

    public ObservableCollection<DeviceInfo>? ListOfAudioInputDevice
    {
        get => _sdlInputDevices;
        set => this.RaiseAndSetIfChanged(ref _sdlInputDevices, value);
    }

    public ObservableCollection<DeviceInfo>? ListOfAudioOutputDevice
    {
        get => _sdlOutputDevices;
        set => this.RaiseAndSetIfChanged(ref _sdlOutputDevices, value);
    }

    public DeviceInfo? SelectedCameraDevice
    {
        get => _selectedCameraDevice;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedCameraDevice, value);
        }
    }

    public DeviceInfo? SelectedAudioInputDevice
    {
        get => _selectedAudioInputDevice;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedAudioInputDevice, value);
        }
    }

    public DeviceInfo? SelectedAudioOutputDevice
    {
        get => _selectedAudioOutputDevice;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedAudioOutputDevice, value);
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }
    public bool IsMainWindow
    { 
        get => _isMainWindow;
        set => this.RaiseAndSetIfChanged(ref _isMainWindow, value);
    }

    public Bitmap? LocalVideo
    {
        get => _localVideo;
        private set
        {
            this.RaiseAndSetIfChanged(ref _localVideo, value);
        }
    }

    public bool IsToggled {
        get => _isToggled; 
        set {
            // The stretch mode is set before the toggle itself, so both notifications fire on one
            // assignment: true gives UniformToFill (fills the area and crops), false gives Uniform
            // (fits whole, with empty bars).
            VideoStretchMode = value ? Stretch.UniformToFill : Stretch.Uniform;
            this.RaiseAndSetIfChanged(ref _isToggled, value);
        }
    }
    public Stretch VideoStretchMode
    {
        get => _videoStretchMode;
        set => this.RaiseAndSetIfChanged(ref _videoStretchMode, value);
    }

    public event EventHandler<DeviceConfig>? CameraChangedEvent;
    public event EventHandler<DeviceConfig>? AudioInputChangeEvent;
    public event EventHandler<DeviceConfig>? AudioOutputChangeEvent;

    public SettingWindowViewModel()
    {
        _config = ConfigLoader.LoadConfigFile();

        Title = "CommChat Calls";
        IsToggled = false;

        // This must run first, because both audio list builders and the audio fallback selection
        // read default names from _deviceManager, which is null until it runs; the lists must also
        // be filled before SelectDevices, which only picks from them.
        RegisterAudioDeviceChangeEvent();
        GetAudioInputDevice();
        GetAudioOutputDevice();
        GetVideoSourceDevice();
        SelectDevices();

        // ConfigLoader's event is static, so it holds a reference to this instance until Dispose
        // removes the handler.
        ConfigLoader.DeviceConfigSaved += OnDeviceConfigSaved;

        _deviceManager.DeviceChanged += OnAudioDeviceChanged;

    }

    private void GetVideoSourceDevice()
    {
        // Only camera names are copied into the bindable list; GetVideoPath looks the device path
        // up again by name when it is needed.
        _cameras = FFmpegCameraManager.GetCameraDevices();

        if (_cameras != null)
        {
            ListOfCameraDevice = _cameras.Select(s => new DeviceInfo
            {
                Name = s.Name,
                IsSelected = false
            }).ToList();
        }
        else
        {
            ListOfCameraDevice = [];
        }
    }

    private void GetAudioInputDevice()
    {
        // When the collection is missing or no recording device exists, the list is left untouched
        // and no "Default - " entry is added either.
        if (ListOfAudioInputDevice == null) return;

        var recordingDevices = SDL2Helper.GetAudioRecordingDevices().ToList();
        if (recordingDevices.Count == 0) { return; }

        var defaultAudioDeviceName = _deviceManager.GetDefaultAudioInputDevice();
        // With a default named "Mic A", the list starts with "Default - Mic A", and the loop below
        // then leaves out every device whose name contains "Mic A".
        if (!string.IsNullOrEmpty(defaultAudioDeviceName))
        {
            ListOfAudioInputDevice?.Add(new DeviceInfo()
            {
                Name = "Default - " + defaultAudioDeviceName,
                IsSelected = false,
            });
        }

        foreach (var device in recordingDevices)
        {
            // Names that contain the default name are skipped, so the default device is not listed
            // twice; with no default name every device is listed.
            if (string.IsNullOrEmpty(defaultAudioDeviceName) || !device.Contains(defaultAudioDeviceName))
            {
                ListOfAudioInputDevice?.Add(new DeviceInfo()
                {
                    Name = device,
                    IsSelected = false,
                });
            }
        }
    }

    private void GetAudioOutputDevice()
    {
        // Same rules as the input list: nothing is added when there are no playback devices, and
        // the default device appears once, under the "Default - " label, at the top.
        if (ListOfAudioOutputDevice == null) return;

        var playbackDevices = SDL2Helper.GetAudioPlaybackDevices().ToList();
        if (playbackDevices.Count == 0) { return; }

        var defaultAudioOutputDeviceName = _deviceManager.GetDefaultAudioOutputDevice();
        if (!string.IsNullOrEmpty(defaultAudioOutputDeviceName))
        {
            ListOfAudioOutputDevice?.Add(new DeviceInfo()
            {
                Name = "Default - " + defaultAudioOutputDeviceName,
                IsSelected = false,
            });
        }

        foreach (string device in playbackDevices)
        {
            // Names that contain the default name are skipped, so the default device is not listed
            // twice; with no default name every device is listed.
            if (string.IsNullOrEmpty(defaultAudioOutputDeviceName) || !device.Contains(defaultAudioOutputDeviceName))
            {
                ListOfAudioOutputDevice?.Add(new DeviceInfo()
                {
                    Name = device,
                    IsSelected = false,
                });
            }
        }
    }
    
    private void SelectDevices()
    {
        // Each step keeps an existing selection and only fills one in when it is still null, so a
        // rerun after a config reload changes nothing that is already selected.
        SelectCamera();
        SelectAudioInputDevice();
        SelectAudioOutputDevice();
    }

    private void SelectCamera()
    {
        string? cameraName = null;

        if (_cameras != null)
        {
            // Check if the device name from config exists in _cameras
            var cameraExists = _cameras.Any(s => s.Name == _config.Device.VideoDeviceSourceName);
            // Camera names are compared exactly; if the saved name is no longer attached,
            // cameraName stays null and the first listed camera is chosen below.
            if (cameraExists)
            {
                cameraName = _config.Device.VideoDeviceSourceName; // Use the name from config if it exists
            }
        }

        if (cameraName is not null)
        {
            var selectedDevice = ListOfCameraDevice
                .FirstOrDefault(deviceInfo => deviceInfo.Name == cameraName);

            if (selectedDevice is not null)
            {
                selectedDevice.IsSelected = true; // Set IsSelected directly
                SelectedCameraDevice = selectedDevice; // Ensure this is still set correctly
            }
        }


        // If no camera is selected and there are cameras available, select the first one
        if (SelectedCameraDevice is null && ListOfCameraDevice.Any())
        {
            ListOfCameraDevice.FirstOrDefault().IsSelected = true; // Set IsSelected directly
            SelectedCameraDevice = ListOfCameraDevice.FirstOrDefault();
        }
    }

    private void SelectAudioInputDevice()
    {
        // Select the matched audio input device
        var selectedInputDevice = ListOfAudioInputDevice?
            .FirstOrDefault(d => d.Name.Replace("Default - ", "").IsStringMatched(_config.Device.AudioInputDeviceName));

        if (selectedInputDevice is not null)
        {
            selectedInputDevice.IsSelected = true;
            SelectedAudioInputDevice = selectedInputDevice;
        }

        // If no audio input device is selected, select the first available one
        if (SelectedAudioInputDevice is null && ListOfAudioInputDevice.Any())
        {
            // Fallback order: the entry for the current system default input, otherwise the first
            // entry; for example, with no saved match and default "Mic B", "Default - Mic B" is
            // chosen.
            var defaultAudioDeviceName = _deviceManager.GetDefaultAudioInputDevice();
            selectedInputDevice = ListOfAudioInputDevice?
                        .FirstOrDefault(d => d.Name.Replace("Default - ", "").IsStringMatched(defaultAudioDeviceName)) ?? ListOfAudioInputDevice.First();
            selectedInputDevice.IsSelected = true;
            SelectedAudioInputDevice = selectedInputDevice;
        }
    }

    private void SelectAudioOutputDevice()
    {
        // Select the matched audio output device
        var selectedOutputDevice = ListOfAudioOutputDevice?
            .FirstOrDefault(d => d.Name.Replace("Default - ", "").IsStringMatched(_config.Device.AudioOutputDeviceName));

        if (selectedOutputDevice is not null)
        {
            selectedOutputDevice.IsSelected = true;
            SelectedAudioOutputDevice = selectedOutputDevice;
        }

        // If no audio output device is selected, select the first available one
        if (SelectedAudioOutputDevice is null && ListOfAudioOutputDevice.Any())
        {
            // Same fallback as for input: the entry for the system default output comes first,
            // otherwise the first listed device.
            var defaultAudioOutputDeviceName = _deviceManager.GetDefaultAudioOutputDevice();

            selectedOutputDevice = ListOfAudioOutputDevice?
                                        .FirstOrDefault(d => d.Name.Replace("Default - ", "").IsStringMatched(defaultAudioOutputDeviceName)) ?? ListOfAudioOutputDevice.First();
            selectedOutputDevice.IsSelected = true;
            SelectedAudioOutputDevice = selectedOutputDevice;
        }
    }

    public void ShowVideo(string camPath)
    {
        // Camera is not locked on MacOS 15 Beta
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
            // When another process holds the camera, the preview is cleared and no capture device
            // is created.
            if (SIPSorceryMedia.FFmpeg.Helper.IsCameraInUse(camPath))
            {
                LocalVideo = null;
                return;
            }

        }
        Log.Information($"Trying to open Web Cam {camPath}.");
        _videoSource = new VideoCaptureDevice();
        // The handler is attached before capture starts, so the first frame is not missed;
        // CloseVideo detaches it again.
        _videoSource.UPDATE_VIDEO_FRAME += _videoSource_UPDATE_VIDEO_FRAME;

        _videoSource.CaptureVideo(camPath);

        Log.Information($"Web Cam {camPath} has been opened");
    }

    #region Video Source

    /// <summary>
    /// Runs once per captured frame: the raw image becomes a 24-bit BGR Avalonia bitmap that
    /// replaces LocalVideo; if a conversion fails, the preview is cleared instead of keeping a
    /// stale frame.
    /// </summary>
    private void _videoSource_UPDATE_VIDEO_FRAME(object? sender, UpdateVideoFrameEventArgs e)
    {
        try
        {
            var converter = new RawImageExtension();
            var bitmap = converter.ToAvaloniaBgr24BitmapUnsafe(e.RawImage, true);
            var previous = LocalVideo;
            LocalVideo = bitmap;
            // The view takes the new frame on the UI thread, so the replaced one is released there
            // after it.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => previous?.Dispose());
        }
        catch (Exception ex)
        {
            Log.Information($"Failed to process video frame: {ex}");
            LocalVideo = null;
        }
    }

    public void CloseVideo()
    {
        try
        {
            // Does nothing when no capture is running, so repeated calls are harmless; the handler
            // is detached before the device closes, so no frame can arrive during teardown.
            if (_videoSource is not null)
            {
                Log.Information("CloseVideo method has been called.");
                _videoSource.UPDATE_VIDEO_FRAME -= _videoSource_UPDATE_VIDEO_FRAME;
                _videoSource.CloseVideo();
                _videoSource.Dispose();
                _videoSource = null;
                Log.Information("Web Cam has been closed.");
                // Blocks the calling thread for 250 ms after the device is released, so a caller
                // that reopens a camera straight after returning starts only after this pause.
                Thread.Sleep(250);
            }
        }
        catch (Exception ex)
        {
            Log.Error("There was an error closing video", ex);
        }

    }

    #endregion Video Source

    public string GetVideoPath()
    {
        // The cameras are enumerated again on each call, so the path belongs to a device that is
        // currently attached; if no camera list exists, nothing is selected, or the name is gone,
        // the result is an empty string.
        if (_cameras is not null && SelectedCameraDevice is not null)
        {
            var cameras = FFmpegCameraManager.GetCameraDevices();
            var selectedCamera = cameras?.FirstOrDefault(c => c.Name == SelectedCameraDevice.Name);
            return selectedCamera is null ? string.Empty : selectedCamera.Path;
        }
        else return string.Empty;
    }
    public void UpdateDeviceSettings()
    {
        DeviceConfig? deviceConfig = null;

        // A new config is built from all three selections when any one of them is set; when none
        // is set, deviceConfig stays null and null is what gets stored and saved.
        if ((SelectedAudioInputDevice is not null ||
            SelectedAudioOutputDevice is not null) || SelectedCameraDevice is not null)
        {
            string? videoDeviceName = SelectedCameraDevice?.Name;
            string? inputDeviceName = SelectedAudioInputDevice?.Name.Replace("Default - ", "");
            string? outputDeviceName = SelectedAudioOutputDevice?.Name.Replace("Default - ", "");

            deviceConfig = new DeviceConfig
            {
                AudioInputDeviceName = inputDeviceName,
                AudioOutputDeviceName = outputDeviceName,
                VideoDeviceSourceName = videoDeviceName
            };

        }

        _config.Device = deviceConfig;
        _deviceConfig = deviceConfig;
        ConfigLoader.SaveDeviceConfiguration(deviceConfig);
    }
    
    public void UpdateAudioInputDeviceSettings()
    {
        string? inputDeviceName = SelectedAudioInputDevice?.Name.Replace("Default - ", "");
        // Changes only this field on the loaded config object and saves the whole device section,
        // so the other two saved names keep their values.
        _config.Device.AudioInputDeviceName = inputDeviceName;
        _deviceConfig = _config.Device;
        ConfigLoader.SaveDeviceConfiguration(_config.Device);
    }

    public void UpdateAudioOutputDeviceSettings()
    {
        string? outputDeviceName = SelectedAudioOutputDevice?.Name.Replace("Default - ", "");
        _config.Device.AudioOutputDeviceName = outputDeviceName;
        _deviceConfig = _config.Device;
        ConfigLoader.SaveDeviceConfiguration(_config.Device);
    }

    public void UpdateCameraDeviceSettings()
    {
        string? videoDeviceName = SelectedCameraDevice?.Name;
        _config.Device.VideoDeviceSourceName = videoDeviceName;
        _deviceConfig = _config.Device;
        ConfigLoader.SaveDeviceConfiguration(_config.Device);
    }

    public void SaveAudioInputDevicesOnSelection()
    {
        UpdateAudioInputDeviceSettings();
        // The event is raised after saving, and its argument is the same object held in
        // _config.Device.
        AudioInputChangeEvent?.Invoke(this, _deviceConfig);
    }

    public void SaveAudioOutputDevicesOnSelection()
    {
        UpdateAudioOutputDeviceSettings();
        AudioOutputChangeEvent?.Invoke(this, _deviceConfig);
    }

    public void SaveVideoDevicesOnSelection()
    {
        // No event is raised here; CameraChangedEvent is raised only when Close runs.
        UpdateCameraDeviceSettings();
    }

    private void OnDeviceConfigSaved(object? sender, EventArgs e)
    {
        // Reloads from file so that later saves start from the stored values; SelectDevices then
        // only fills in selections that are still empty.
        _config = ConfigLoader.LoadConfigFile();
        SelectDevices();
    }

    public void Close()
    {
        // The preview is stopped first; the camera choice is then saved and announced, so every
        // close reports the camera selected at that moment.
        CloseVideo();
        SettingWindowViewModel.IsOpen = false;
        UpdateCameraDeviceSettings();
        CameraChangedEvent?.Invoke(this, _deviceConfig);
    }

    public void Dispose()
    {
        // Removes both handlers before the manager is disposed, so no change notification reaches
        // this instance after it has been disposed.
        ConfigLoader.DeviceConfigSaved -= OnDeviceConfigSaved;
        _deviceManager.DeviceChanged -= OnAudioDeviceChanged;
        _deviceManager.Dispose();
    }

    private void RegisterAudioDeviceChangeEvent()
    {
        // NDeviceManager is used on Windows and AudioManager everywhere else; notifications are
        // registered only after the manager is created.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _deviceManager = new NDeviceManager();
        }
        else
        {
            _deviceManager = new AudioManager();
        }

        _deviceManager.RegisterNotificationClient();
    }


    private void OnAudioDeviceChanged(object? sender, DeviceInfoArgs e)
    {
        // The watcher raises this on its timer thread; the bound lists change on the UI thread.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) { Avalonia.Threading.Dispatcher.UIThread.Post(() => OnAudioDeviceChanged(sender, e)); return; }
        // While the window is closed, change notifications are ignored, and the lists keep their
        // old contents until the next change arrives with IsOpen set.
        if (IsOpen)
        {
            Log.Information($"Device Changed Event Fired: {e.DeviceName} ({e.DeviceType}) has changed. Status: {e.DeviceState}, IsDefault: {e.IsDefault}\n");
            if (e.DeviceType == AudioDevice.DeviceType.AudioInput)
            {
                ListOfAudioInputDevice?.Clear();
                // The selection is cleared along with the list, so SelectAudioInputDevice
                // reselects from the fresh entries rather than keeping an entry that was removed.
                SelectedAudioInputDevice = null;
                // Add a delay on MacOs before getting new audio device to ensure new audio device is already added.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Thread.Sleep(100);
                }
                GetAudioInputDevice();
                SelectAudioInputDevice();
            }

            if (e.DeviceType == AudioDevice.DeviceType.AudioOutput)
            {
                ListOfAudioOutputDevice?.Clear();
                // Same rebuild for outputs: clear the list and the selection, enumerate again,
                // then rerun the selection.
                SelectedAudioOutputDevice = null;
                // Add a delay on MacOs before getting new audio device to ensure new audio device is already added.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Thread.Sleep(100);
                }
                GetAudioOutputDevice();
                SelectAudioOutputDevice();
            }
        }
    }
}
