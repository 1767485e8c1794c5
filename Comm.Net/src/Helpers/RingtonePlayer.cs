using System;
using System.IO;
using System.Reflection;
using Alpha.Logging;

namespace Comm.Net.Helpers;

/// <summary>
/// A singleton class responsible for controlling ringtone playback.
/// Same instance of this class is used to control ringtone playback
/// throughout the application.
/// </summary>
internal sealed class RingtonePlayer
{
    private readonly AudioPlayer _audioPlayer;

    /// <summary>
    /// Indicates whether ringtone is currently playing.
    /// </summary>
    public bool IsPlaying => _audioPlayer.Playing;

    /// <summary>
    /// The static constructor builds the single instance before Instance is first read.
    /// </summary>
    static RingtonePlayer() => Instance = new RingtonePlayer();

    /// <summary>
    /// Creates new player instance.
    /// </summary>
    private RingtonePlayer()
    {
        _audioPlayer = new AudioPlayer();
        // The handler only logs; no state changes when playback ends.
        _audioPlayer.PlaybackCompleted += OnPlaybackFinished;
    }

    public static RingtonePlayer Instance { get; }

    /// <summary>
    /// Plays ringtone.
    /// </summary>
    public bool PlayAsync(string name, string deviceName)
    {
        Log.Information("Trying to play audio file " + name);
        try
        {
            string path = Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName,
                $"Assets/Sounds/{name}");
            Log.Debug("Audio file path to play: " + path);
            
            // Get device ID from name
            var deviceId = _audioPlayer.GetDeviceIdFromDeviceName(deviceName);
            Log.Information($"Audio Output Device ID: {deviceId}, Name: {deviceName}");
            
            // Play audio file on device
            _audioPlayer.PlayFileOnDevice(path, deviceId);
        }
        catch (Exception ex)
        {
            Log.Fatal("Error while playing audio", ex);
            return false;
        }

        Log.Information("Audio playback has started.");
        return true;
    }

    /// <summary>
    /// Stops playing ringtone.
    /// </summary>
    public bool StopAsync()
    {
        Log.Information("Trying to stop audio.");
        
        try
        {
            _audioPlayer.StopAudio();
        }
        catch (Exception ex)
        {
            Log.Fatal("Error while stopping audio", ex);
            return false;
        }

        Log.Information("Audio playback has stopped.");
        return true;
    }

    private void OnPlaybackFinished(object? sender, EventArgs e)
    {
        Log.Information("Audio playback finished.");
    }
}
