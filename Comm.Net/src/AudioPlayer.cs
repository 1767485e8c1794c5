using Alpha.Logging;
using ManagedBass;
using System;
using System.Collections.Generic;
using System.Threading;


public class AudioPlayer
{
    private int currentStream = 0;  // Tracks the active audio stream
    public event EventHandler PlaybackCompleted;

    public bool Playing
    {
        get
        {
            return Bass.ChannelIsActive(currentStream) == PlaybackState.Playing;
        }
    }

    // Method to play audio on a specified device
    public void PlayFileOnDevice(string filePath, int deviceId)
    {
        // Free the current stream if any is active
        if (currentStream != 0)
        {
            Bass.StreamFree(currentStream);  // Free the current stream
            currentStream = 0;
            Log.Information("Freeing any existing stream b4 playing.", "PlayFileOnDevice");
        }

        // Initialize BASS for the specified device
        Bass.Free();
        if (!Bass.Init(deviceId, 44100, DeviceInitFlags.Default, IntPtr.Zero, IntPtr.Zero))
        {
            Log.Information($"Failed to initialize device ID {deviceId}", "PlayFileOnDevice");
            Log.Information($"Error code: {Bass.LastError}", "PlayFileOnDevice");
            return;
        }

        // Create a new stream from the file
        currentStream = Bass.CreateStream(filePath, 0, 0, BassFlags.Default);
        if (currentStream != 0)
        {
            Bass.ChannelSetSync(currentStream, SyncFlags.End, 0, PlaybackEndedCallback, IntPtr.Zero);
            Bass.ChannelPlay(currentStream, false); // Start playback
            Log.Information($"Playing audio on device Id {deviceId}, stream {currentStream}", "PlayFileOnDevice");
        }
        else
        {
            Log.Information($"Failed to load stream from '{filePath}'", "PlayFileOnDevice");
        }
    }

    private void PlaybackEndedCallback(int handle, int channel, int data, IntPtr user)
    {
        // This method is called when the playback of the audio completes, on BASS's sync thread,
        // where BASS must not be freed; so the stream is freed on the thread pool, unless another
        // one has been started by then
        ThreadPool.QueueUserWorkItem(_ => { if (currentStream == channel) FreeStream(); });

        // We also Trigger an event if needed

        PlaybackCompleted?.Invoke(this, EventArgs.Empty);
    }

    // Method to stop the playing audios
    public void StopAudio()
    {
        if (currentStream != 0)
        {
            if (Bass.ChannelIsActive(currentStream) != PlaybackState.Stopped)
                Bass.ChannelStop(currentStream);  // Stop the channel if it is playing

            FreeStream(); // Free off the Stream

        }
    }

    private void FreeStream()
    {
        if (currentStream != 0)
        {
            Bass.StreamFree(currentStream);  // Free the stream if it's active
            currentStream = 0;  // Reset the current stream
            Log.Information("Stream variable has been initialized to Zero.", "FreeStream");
        }

        Bass.Free();  // Clean up BASS after playback
    }

    // Method to Resume playing the playing audios
    public void ResumeAudio()
    {
        if (currentStream != 0)
        {
            Bass.ChannelPlay(currentStream, false);
        }
    }

    // Method to adjust volume (0.0 is silent, 1.0 is full volume)
    public void SetVolume(float volume)
    {
        if (currentStream != 0)
        {
            volume = Math.Max(0.0f, Math.Min(volume, 1.0f));  // Clamp volume between 0 and 1
            Bass.ChannelSetAttribute(currentStream, ChannelAttribute.Volume, volume);
        }
    }

    // Method to retrieve available audio devices and store them in a dictionary
    public Dictionary<string, int> GetDevices()
    {
        var deviceDictionary = new Dictionary<string, int>();
        // Initialize with default device; while a sound plays BASS is already initialized and stays so
        bool initialized = Bass.Init(-1, 44100, DeviceInitFlags.Default, IntPtr.Zero, IntPtr.Zero);
        int deviceCount = 1;

        while (Bass.GetDeviceInfo(deviceCount, out DeviceInfo deviceInfo))
        {
            if (deviceInfo.IsEnabled)
            {
                deviceDictionary.TryAdd(deviceInfo.Name, deviceCount);
            }
            deviceCount++;
        }

        if (initialized) Bass.Free(); // Free BASS resources
        return deviceDictionary;
    }

    // Method to return the Device Id from device name
    public int GetDeviceIdFromDeviceName(string? deviceName)
    {
        Dictionary<string, int> deviceDictionary = GetDevices();
        if (deviceName == null) deviceName = GetDefaultOutputDeviceName();
        foreach (KeyValuePair<string, int> device in deviceDictionary)
        {
            if (deviceName.ToLower() == device.Key.ToLower())
                return ReturnAudioOutputDeviceId(device);

            if (deviceName.ToLower().Contains(device.Key.ToLower()))
                return ReturnAudioOutputDeviceId(device);

            if (device.Key.ToLower().Contains(deviceName.ToLower()))
                return ReturnAudioOutputDeviceId(device);
        }

        Log.Information($"Audio Output Device '{deviceName}' not found. Using default device. Device Id :{-1}", $"{nameof(GetDeviceIdFromDeviceName)}");
        return -1;
    }

    private int ReturnAudioOutputDeviceId(KeyValuePair<string, int> device)
    {
        Log.Information($"Audio Output Device {device.Key} found, Device ID: {device.Value}", $"{nameof(ReturnAudioOutputDeviceId)}");
        return device.Value;
    }

    public static string GetDefaultOutputDeviceName()
    {
        // You will get the default speaker/Audio Output Device
#if ANDROID
    return "Speaker";
#elif IOS
    return "Speaker";
#else
        return "speaker";
#endif
    }
}
