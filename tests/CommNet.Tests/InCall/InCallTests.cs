/*
 * Drives Carol's call window headlessly through its view-model commands and visual tree, and
 * checks each control in up to three places: her own view-model state, the participant data that
 * Dave receives over MQTT through DavesEvents, and the media side, which is Janus through
 * MutedInJanus or PulseAudio devices through Plug and Bridge. Call tests open Dave's event stream
 * before Carol's app starts, then run Start, CallAnswered and MediaUp in that order, because some
 * controls do nothing until both plugins have reported webrtcup. Private fields are read by
 * reflection through Field and app.Field. Tests that change device settings wrap them in
 * KeepConfig so that config.yaml is restored, and every test that starts the app ends with Stop,
 * which disposes the harness and unregisters the view model from the default messenger.
 */
using System.Reactive.Linq;
using System.Reflection;
using AudioDevice;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Comm.Net.Configuration;
using Comm.Net.Controls;
using Comm.Net.Models;
using Comm.Net.ViewModels;
using Comm.Net.Views;
using CommNet.Tests.Lordezo;
using Xunit;
using static CommNet.Tests.Calls.CallHarness;
using static CommNet.Tests.InCall.InCallApp;

namespace CommNet.Tests.InCall;

/// <summary>
/// The controls of a call in Carol's app, through its commands and windows (headless), against the stand-in,
/// mosquitto, Janus and PulseAudio; what Dave sees of Carol comes from the stand-in over MQTT.
/// </summary>
[Collection("Globals")]
public class InCallTests : IClassFixture<LordezoFixture>
{
    /// <summary>
    /// The participant flag "audio" is true while sound is on, so a mute shows up at Dave as audio
    /// == false. Each toggle is checked in three places: Dave's data, Janus's own participant list,
    /// and Carol's tile.
    /// </summary>
    [AvaloniaFact]
    public async Task Mute_and_unmute_reach_Janus_and_the_participant_data_once_media_is_up()
    {
        await using var dave = await DavesEvents();
        var app = await Start(Carol);
        await app.CallAnswered(CallTypeConstants.Audio, "dave");
        await app.Vm.MuteCommand.Execute().FirstAsync();           // before media flows the click is ignored
        Assert.False(app.Vm.IsAudioMuted);

        // Janus never sends webrtcup here, so MediaUp injects it for both plugins. From this point
        // the mute command acts instead of being ignored.
        app.MediaUp();
        await Until(() => app.Vm.IsCallConnected, "connected");
        await app.Vm.MuteCommand.Execute().FirstAsync();
        await dave.Next(Carols("audio", false), "Carol muted");
        // AudioBridgeRoomId and Caller give the room and the publisher id. MutedInJanus opens its
        // own Janus session and sends listparticipants, so this checks the server's view of the
        // mute rather than the app's flag.
        Assert.True(await MutedInJanus(app.Vm.AudioBridgeRoomId, app.Vm.Caller));
        // VideoViewModels[0] is Carol's own tile. It must follow the call-level mute.
        Assert.True(app.Vm.VideoViewModels[0].IsAudioMuted);

        await app.Vm.MuteCommand.Execute().FirstAsync();
        await dave.Next(Carols("audio", true), "Carol unmuted");
        Assert.False(await MutedInJanus(app.Vm.AudioBridgeRoomId, app.Vm.Caller));
        await app.Stop();
    }

    /// <summary>
    /// The participant flag "video" is true while the camera is on. The test waits for frames on
    /// Carol's tile, and for Dave to see video, before it toggles anything.
    /// </summary>
    [AvaloniaFact]
    public async Task Camera_off_and_on_in_a_video_call()
    {
        await using var dave = await DavesEvents();
        var app = await Start(Carol);
        await app.CallAnswered(CallTypeConstants.Video, "dave");
        app.MediaUp();
        var self = app.Vm.VideoViewModels[0];
        await Until(() => self.RemoteVideo != null, "camera frames on Carol's tile");
        await dave.Next(Carols("video", true), "Carol's video");

        await app.Vm.VideoMuteCommand.Execute().FirstAsync();
        await dave.Next(Carols("video", false), "camera off");
        // The call-level flag and Carol's tile must change together in both directions.
        Assert.True(app.Vm.IsVideoMuted && self.IsVideoMuted);

        await app.Vm.VideoMuteCommand.Execute().FirstAsync();
        await dave.Next(Carols("video", true), "camera on");
        Assert.False(app.Vm.IsVideoMuted || self.IsVideoMuted);
        await app.Stop();
    }

    /// <summary>
    /// In an audio call the camera button does not switch a camera on. It turns the whole room into
    /// a video call, which Dave sees as call_type "video" for the same room id.
    /// </summary>
    [AvaloniaFact]
    public async Task Camera_button_switches_an_audio_call_to_video()
    {
        await using var dave = await DavesEvents();
        var app = await Start(Carol);
        string room = await app.CallAnswered(CallTypeConstants.Audio, "dave");
        app.MediaUp();
        await Until(() => app.Vm.IsCallConnected, "connected");

        await app.Vm.VideoMuteCommand.Execute().FirstAsync();
        await dave.Next(s => (string)s["room_id"] == room && (string)s["call_type"] == "video", "the room switched to video");
        Assert.True(app.Vm.IsVideoCall);
        // Every tile, not only Carol's, must report the switch.
        Assert.All(app.Vm.VideoViewModels, t => Assert.True(t.IsVideoCall));
        await app.Stop();
    }

    [AvaloniaFact]
    public async Task Screen_shared_from_the_picker_and_stopped()
    {
        await using var dave = await DavesEvents();
        var app = await Start(Carol);
        await app.CallAnswered(CallTypeConstants.Video, "dave");
        app.MediaUp();
        await dave.Next(Carols("video", true), "Carol's video");

        app.Vm.ScreenShareCommand.Execute().Subscribe();           // its button is hidden; the command opens the picker
        // The picker's view model is created inside the command and kept in a private field, so it
        // is polled by reflection until its preview has a frame.
        await Until(() => Field(app.Vm, "_selectScreenWindowViewModel") is SelectScreenWindowViewModel { VideoFeed: not null }, "the picker's preview");
        var picker = (SelectScreenWindowViewModel)Field(app.Vm, "_selectScreenWindowViewModel");
        Assert.True(picker.Window.IsVisible);
        Assert.Equal("Screen 1", picker.SelectedScreen.Name);
        // Sharing both hides the picker and publishes screen_share true for Carol.
        await picker.ShareCommand.Execute().FirstAsync();
        await dave.Next(Carols("screen_share", true), "the share");
        Assert.False(picker.Window.IsVisible);
        // IsSharingScreen also becomes true for someone else's share (see the next test), so
        // IsLocalScreenShareOff is what shows the share is Carol's.
        Assert.True(app.Vm.IsSharingScreen && !app.Vm.IsLocalScreenShareOff);

        // While a share is running, the same command stops it instead of opening the picker.
        await app.Vm.ScreenShareCommand.Execute().FirstAsync();
        await dave.Next(Carols("screen_share", false), "the share stopped");
        Assert.True(app.Vm.IsLocalScreenShareOff);
        await app.Stop();
    }

    [AvaloniaFact]
    public async Task Share_of_a_joiner_in_a_status_without_Carol_is_shown_and_her_mute_reports_no_share_of_hers()
    {
        await using var dave = await DavesEvents();
        var app = await Start(Carol);
        string room = await app.CallAnswered(CallTypeConstants.Audio, "dave");
        app.MediaUp();
        // The status in which Carol is Connected becomes the template for the room status sent
        // below.
        var status = await dave.Next(room, Carol.UserId, "Connected");
        await Until(() => app.Vm.IsCallConnected, "connected");

        // Erin joins sharing her screen, in a status of the room that leaves Carol out.
        var erin = (Newtonsoft.Json.Linq.JObject)status["participants"]!.First(p => (string)p["user_id"] == "u-dave").DeepClone();
        // Erin's entry is a deep clone of Dave's, so it carries every field Dave's has. Only
        // identity and screen_share are changed.
        erin["user_id"] = "u-erin";
        erin["link_id"] = "l-erin";
        erin["user_name"] = "Erin";
        erin["screen_share"] = true;
        // Carol's own entry is dropped, so the app receives a room status that does not list her.
        status["participants"] = new Newtonsoft.Json.Linq.JArray(status["participants"]!.Where(p => (string)p["user_id"] != Carol.UserId).Append(erin));
        // The prefix comes from the same MQTT configuration loader, so the topic built below uses
        // the same prefix the configuration gives.
        string prefix = new MQTT.Client.MqttConfigurationLoader().LoadMqttConfiguration().TopicPrefix;
        await using var carols = await CallEvents.Subscribe(prefix, Carol.UserId);
        // Publishing on Carol's call_events topic through the helper's private connection delivers
        // Erin's status to Carol's app.
        await ((MQTT.Client.MqttConnectionHandler)Field(carols, "_handler")).PublishMessageAsync($"{prefix}/0/{Carol.UserId}/call_events", status.ToString());
        // A remote share sets IsSharingScreen while IsAllowedScreenShare is false.
        await Until(() => app.Vm.IsSharingScreen && !app.Vm.IsAllowedScreenShare, "Erin's share shown");

        await app.Vm.MuteCommand.Execute().FirstAsync();
        // The status that Dave receives for Carol's mute must still report screen_share false for
        // her, so Erin's share is not attributed to Carol.
        Assert.True(Carols("screen_share", false)(await dave.Next(Carols("audio", false), "Carol muted")));
        await app.Stop();
    }

    [AvaloniaFact]
    public async Task Screen_picker_chosen_again_quickly_keeps_one_capture_and_releases_the_replaced_frames()
    {
        // No app or call is needed, because the picker view model runs its own screen capture.
        var picker = new SelectScreenWindowViewModel();
        picker.SetDefaultScreen();
        await Until(() => picker.VideoFeed != null, "the preview");
        var frame = picker.VideoFeed;
        // Released detects a disposed bitmap by the NullReferenceException that reading its Size
        // throws, which shows that replaced preview frames are disposed.
        await Until(() => Released(frame), "the replaced frame released");
        // Interlocked.Exchange returns 0 only on the first call, so only the first raw frame
        // triggers the reselection, even when frames arrive on several threads.
        int once = 0;
        ((SIPSorceryMedia.FFmpeg.FFmpegVideoSource)Field(picker, "_videoSource")).OnVideoSourceRawSampleFaster += (_, _) =>
        {
            // chosen again twice while a frame is handed on, so the first restart waits for the capture to stop
            if (Interlocked.Exchange(ref once, 1) == 0)
                Dispatcher.UIThread.Invoke(() => { picker.SelectedScreen = picker.Screens[0]; picker.SelectedScreen = picker.Screens[0]; });
        };
        // Gives the repeated reselection and its restarts time to finish before the close.
        await Task.Delay(1000);
        // If a restart had left a second capture running, it would keep setting VideoFeed after
        // this close, and the check half a second later would see a frame.
        await picker.CloseVideoSource();
        await Task.Delay(500);
        Assert.Null(picker.VideoFeed);                              // no capture left running
    }

    [AvaloniaFact]
    public async Task Owner_removes_a_participant_from_the_participants_panel()
    {
        var app = await Start(Carol);
        await app.CallAnswered(CallTypeConstants.Audio, "dave", "erin");
        app.MediaUp();
        // The panel is found in the real window's visual tree, so the test exercises the rendered
        // control.
        var panel = app.Vm.Window.GetVisualDescendants().OfType<ParticipantList>().Single();
        // Row looks for the button bound to the participant's VideoViewModel that carries a
        // ContextMenu. It returns null until the panel has rendered that row.
        Button Row(string name) => panel.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.ContextMenu != null && (b.DataContext as VideoViewModel)?.UserName == name);
        await Until(() => panel.IsEffectivelyVisible && Row("Erin")?.IsEffectivelyVisible == true, "Erin's row with the owner's menu");
        // Carol is listed first, then the callees in the order they were called.
        Assert.Equal(["Carol", "Dave", "Erin"], app.Vm.ParticipantListModels.Select(p => p.UserName));

        // The menu is opened on the row as a user would open it, and its item's command is then
        // run with the item's own parameter.
        Row("Erin").ContextMenu.Open(Row("Erin"));
        var remove = Row("Erin").ContextMenu.Items.OfType<MenuItem>().Single(i => (string)i.Header == "Remove from Meeting");
        remove.Command.Execute(remove.CommandParameter);
        // Removal must reach both the participant list and the tiles.
        await Until(() => app.Vm.ParticipantListModels.Count == 2, "Erin removed");
        Assert.Equal(["Carol", "Dave"], app.Vm.VideoViewModels.Select(v => v.UserName));
        await app.Vm.CloseParticipantsCommand.Execute().FirstAsync();
        Assert.False(panel.IsEffectivelyVisible);
        await app.Vm.ToggleParticipantsListCommand.Execute().FirstAsync();
        Assert.True(panel.IsEffectivelyVisible);
        await app.Stop();
    }

    [AvaloniaFact]
    public async Task Grid_pages_through_more_participants_than_a_page_and_a_bigger_window_shows_more()
    {
        var app = await Start(Carol);
        await app.CallAnswered(CallTypeConstants.Audio, "dave", "erin", "frank", "gina");
        app.MediaUp();
        var vm = app.Vm;
        await Until(() => vm.VideoViewModels.Count == 5 && vm.GridParticipants.Count > 0, "five tiles");
        // pages is 5 divided by size, rounded up. With size 3, (5 + 2) / 3 = 2 pages; with size 2,
        // (5 + 1) / 2 = 3 pages.
        int size = vm.GridParticipants.Count, pages = (5 + size - 1) / size;
        Assert.InRange(size, 1, 4);                                 // 950x650 holds fewer than five
        // Each page from 2 onward must show the next slice of tiles in VideoViewModels order. With
        // size 2, page 3 skips 4 tiles and Take yields only the fifth.
        for (int page = 2; page <= pages; page++)
        {
            await vm.NextPageCommand.Execute().FirstAsync();
            Assert.Equal(page, vm.PaginationInfo.CurrentPageNumber);
            Assert.Equal(vm.VideoViewModels.Skip((page - 1) * size).Take(size), vm.GridParticipants);
        }
        // After the loop the last page is showing, so there is no next page.
        Assert.False(vm.PaginationInfo.CanGoNext);
        await vm.PreviousPageCommand.Execute().FirstAsync();
        Assert.Equal(pages - 1, vm.PaginationInfo.CurrentPageNumber);
        await vm.HomePageCommand.Execute().FirstAsync();
        Assert.Equal(vm.VideoViewModels.Take(size), vm.GridParticipants);
        Assert.False(vm.PaginationInfo.CanGoBack);

        // Enlarging the window must refit the grid so that all five tiles fit on one page.
        vm.Window.Width = 1900;
        vm.Window.Height = 1300;
        await Until(() => vm.GridParticipants.Count == 5, "all five on one page");
        Assert.False(vm.PaginationInfo.CanGoNext);
        await app.Stop();
    }

    [AvaloniaFact]
    public async Task More_menu_opens_the_meeting_in_the_browser_shows_and_copies_its_link_and_opens_settings()
    {
        // The desktop's URL handler (xdg-open) is a script that notes what it was asked to open.
        string bin = Directory.CreateTempSubdirectory("browser-").FullName, opened = Path.Combine(bin, "url");
        // The script writes to a temporary name and then renames it, so the wait below never reads
        // a file that is only half written.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}.t' && mv '{opened}.t' '{opened}'\n");
        // The mode is owner rwx and others r-x, so the script can be run from PATH.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        // Prepending the folder to this process's PATH makes the app's URL opening find this
        // script before the system's xdg-open.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        var app = await Start(Carol);
        string room = await app.CallAnswered(CallTypeConstants.Audio, "dave");
        app.MediaUp();
        var vm = app.Vm;
        await Until(() => vm.IsCallConnected, "connected");
        // The meeting URL is the local web address for this room id, followed by a numeric code.
        Assert.Matches($"^http://127.0.0.1:5080/meet/{room}\\?code=[0-9]+$", vm.MeetingUrl);

        await vm.ShowPopupCommand.Execute().FirstAsync();
        Assert.True(vm.IsShowingPopup);
        await vm.OpenCallInBrowserCommand.Execute().FirstAsync();
        // Waits for the renamed file; its content is the URL the app asked the system to open.
        await Until(() => File.Exists(opened), "the browser");
        Assert.Equal(vm.MeetingUrl, File.ReadAllText(opened).Trim());

        await vm.ShowBannerCommand.Execute().FirstAsync();
        // Showing the banner also closes the popup.
        Assert.True(vm.IsShowBanner && !vm.IsShowingPopup);
        await vm.CopyUrlCommand.Execute().FirstAsync();
        // The copy is read back from the clipboard of the window's TopLevel.
        Assert.Equal(vm.MeetingUrl, await TopLevel.GetTopLevel(vm.Window)!.Clipboard!.GetTextAsync());
        await vm.CloseBannerCommand.Execute().FirstAsync();

        await vm.ShowConfigCommand.Execute().FirstAsync();
        // app.Field reads the harness's private settings window.
        Assert.True(app.Field<SettingWindow>("_settingWindow").IsVisible);
        app.Field<SettingWindow>("_settingWindow").Close();
        await app.Stop();
    }

    [AvaloniaFact]
    public async Task Settings_outside_a_call_list_the_devices_with_a_preview_follow_a_plugged_microphone_and_save_the_choice()
    {
        using var config = KeepConfig();
        var app = await Start(Carol);
        // With no call running, the settings are opened through the app's ShowConfig message.
        await app.Send(PwaMessageCode.ShowConfig, new CallArgument());
        await Until(() => app.Field<SettingWindow>("_settingWindow")?.IsVisible == true, "the settings window");
        // The first window's view model is kept so the test can later check that closing its
        // window stopped it from following device changes.
        var closed = (SettingWindowViewModel)app.Field<SettingWindow>("_settingWindow").DataContext!;
        app.Field<SettingWindow>("_settingWindow").Close();         // opened and closed once before
        // The field returns to null after the close, so the second ShowConfig builds a new window.
        await Until(() => app.Field<SettingWindow>("_settingWindow") == null, "the first window closed");
        await app.Send(PwaMessageCode.ShowConfig, new CallArgument());
        await Until(() => app.Field<SettingWindow>("_settingWindow")?.IsVisible == true, "the settings window");
        var window = app.Field<SettingWindow>("_settingWindow");
        var settings = (SettingWindowViewModel)window.DataContext!;
        Assert.Equal("Default - Speaker", settings.SelectedAudioOutputDevice.Name);
        Assert.Equal("Stand-in Camera", settings.SelectedCameraDevice.Name);
        await Until(() => settings.LocalVideo != null, "the camera preview");
        var frame = settings.LocalVideo;
        // The camera preview replaces its frames and disposes the old ones.
        await Until(() => Released(frame), "the replaced preview frame released");

        using var headset = Plug("Headset");
        // Loading a PulseAudio null source adds a microphone while the app runs, and the open
        // settings must list it.
        await Until(() => settings.ListOfAudioInputDevice.Count == 2, "the headset listed");
        Assert.Equal(["Default - Microphone", "Headset"], settings.ListOfAudioInputDevice.Select(d => d.Name));
        // Combo index 1 is the microphone box and index 0 the camera box, in the window's visual
        // order.
        Assert.Equal("Default - Microphone", (Combo(window, 1).SelectedItem as DeviceInfo)?.Name);
        Combo(window, 1).SelectedItem = settings.ListOfAudioInputDevice[1];
        // Choosing in the box saves to config.yaml at once, since the file is read right after.
        Assert.Equal("Headset", ConfigLoader.LoadConfigFile().Device.AudioInputDeviceName);
        // Gives the closed window's model time to react, if it were still following device
        // changes.
        await Task.Delay(1500);
        Assert.Single(closed.ListOfAudioInputDevice);               // the closed window's model no longer follows the devices
        Combo(window, 0).SelectedItem = null;                       // the camera selection cleared
        Assert.Null(settings.SelectedCameraDevice);
        window.Close();
        await app.Stop();
    }

    /// <summary>With no default device reported, as when one is plugged or unplugged, every device is listed and the first is chosen.</summary>
    [AvaloniaTheory]
    [InlineData(null)]
    [InlineData("")]
    public void Settings_list_and_choose_the_devices_when_there_is_no_default(string none)
    {
        using var config = KeepConfig();
        SIPSorceryMedia.SDL2.SDL2Helper.InitSDL();
        // The saved names match no device, so the choice cannot come from the configuration.
        ConfigLoader.SaveDeviceConfiguration(new DeviceConfig { AudioInputDeviceName = "Gone", AudioOutputDeviceName = "Gone" });
        var settings = new SettingWindowViewModel();
        // The private device manager is swapped by reflection for NoDefaults, and the real one is
        // kept so it can be put back.
        var manager = typeof(SettingWindowViewModel).GetField("_deviceManager", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var real = manager.GetValue(settings);
        manager.SetValue(settings, new NoDefaults(none));
        // IsOpen is static and is set as if a settings window were open. The finally block clears
        // it again so later tests do not see it.
        SettingWindowViewModel.IsOpen = true;
        try
        {
            // OnAudioDeviceChanged is invoked directly, once for input and once for output, as a
            // device event would invoke it.
            foreach (var type in new[] { AudioDevice.DeviceType.AudioInput, AudioDevice.DeviceType.AudioOutput })
                typeof(SettingWindowViewModel).GetMethod("OnAudioDeviceChanged", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .Invoke(settings, [null, new DeviceInfoArgs("x", "x", type, false, AudioDeviceState.Active)]);
            Assert.Equal(["Microphone"], settings.ListOfAudioInputDevice.Select(d => d.Name));
            Assert.Equal(["Speaker"], settings.ListOfAudioOutputDevice.Select(d => d.Name));
            // With no default reported, the first listed device in each direction is selected.
            Assert.Equal(("Microphone", "Speaker"), (settings.SelectedAudioInputDevice?.Name, settings.SelectedAudioOutputDevice?.Name));
        }
        finally
        {
            SettingWindowViewModel.IsOpen = false;
            // The real manager is restored before Dispose, so Dispose acts on it rather than on
            // NoDefaults.
            manager.SetValue(settings, real);
            settings.Dispose();
        }
    }

    /// <summary>
    /// Answers both default-device queries with the theory's value, null or empty. Its device lists
    /// are empty and its event ignores subscribers.
    /// </summary>
    private sealed class NoDefaults(string none) : IDeviceManager
    {
        public event EventHandler<DeviceInfoArgs> DeviceChanged { add { } remove { } }
        public string GetDefaultAudioInputDevice() => none;
        public string GetDefaultAudioOutputDevice() => none;
        public void RegisterNotificationClient() { }
        public List<DeviceInfoArgs> GetAllAudioInputDevices() => [];
        public List<DeviceInfoArgs> GetAllAudioOutputDevices() => [];
        public void Dispose() { }
    }

    [AvaloniaFact]
    public async Task Microphone_chosen_in_settings_during_a_call_goes_to_the_call()
    {
        using var config = KeepConfig();
        using var headset = Plug("Headset");
        var app = await Start(Carol);
        await app.CallAnswered(CallTypeConstants.Audio, "dave");
        app.MediaUp();
        // Bridge reports the devices the call's AudioBridge integration is using. The test first
        // waits for the call to run on Microphone and Speaker.
        await Until(() => app.Vm.IsAudioWebRTCUp && Bridge(app) == ("Microphone", "Speaker"), "the call on the default devices");

        await app.Vm.ShowConfigCommand.Execute().FirstAsync();
        var window = app.Field<SettingWindow>("_settingWindow");
        Combo(window, 1).SelectedItem = ((SettingWindowViewModel)window.DataContext!).ListOfAudioInputDevice.Single(d => d.Name == "Headset");
        // A choice made in settings during the call must move the running call's bridge, not only
        // the saved file.
        await Until(() => Bridge(app).Item1 == "Headset", "the call on the headset");
        Assert.Equal("Headset", ConfigLoader.LoadConfigFile().Device.AudioInputDeviceName);
        window.Close();
        await app.Stop();
    }

    [AvaloniaFact]
    public async Task Unplugged_devices_move_the_call_to_the_defaults_and_back()
    {
        using var config = KeepConfig();
        IDisposable headset = Plug("Headset"), phones = Plug("Phones", sink: true);
        var app = await Start(Carol);
        // Saved after Start but before the call, so the call opens Headset and Phones.
        ConfigLoader.SaveDeviceConfiguration(new DeviceConfig { AudioInputDeviceName = "Headset", AudioOutputDeviceName = "Phones", VideoDeviceSourceName = "Stand-in Camera" });
        await app.CallAnswered(CallTypeConstants.Audio, "dave");
        app.MediaUp();
        await Until(() => app.Vm.IsAudioWebRTCUp && Bridge(app) == ("Headset", "Phones"), "the call on the headset");

        // Unloading both modules removes the devices. The bridge must fall back to the defaults,
        // then return once devices with the same names are plugged in again.
        headset.Dispose();
        phones.Dispose();
        await Until(() => Bridge(app) == ("Microphone", "Speaker"), "the call on the defaults");
        using var again = Plug("Headset");
        using var phonesAgain = Plug("Phones", sink: true);
        await Until(() => Bridge(app) == ("Headset", "Phones"), "the call back on the headset");
        await app.Stop();
    }

    [AvaloniaFact]
    public async Task Configured_microphone_gone_at_call_start_shows_the_error_and_continue_keeps_the_default()
    {
        using var config = KeepConfig();
        var ghost = Plug("Ghost");
        var app = await Start(Carol);
        ConfigLoader.SaveDeviceConfiguration(new DeviceConfig { AudioInputDeviceName = "Ghost", AudioOutputDeviceName = "Speaker", VideoDeviceSourceName = "Stand-in Camera" });
        var opened = new List<Window>();
        // A class handler records every window opened in the process, so the error dialog can be
        // found by its title.
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => opened.Add(w));
        // Unplugged once the room is made, after the call chose it and before the call opens it.
        app.Vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(app.Vm.MeetingUrl) && app.Vm.MeetingUrl != null) ghost.Dispose(); };
        await app.CallAnswered(CallTypeConstants.Audio, "dave");

        await Until(() => opened.Any(w => w.Title == "Error" && w.IsVisible), "the error dialog");
        var box = opened.Single(w => w.Title == "Error");
        Assert.Contains(box.GetVisualDescendants().OfType<TextBlock>(), t => (t.Inlines?.Text ?? t.Text ?? "").Contains("Unable to access Ghost"));
        // The Continue click is raised as a routed Click event on the dialog's button.
        box.GetVisualDescendants().OfType<Button>().Single(b => (string)b.Content == "Continue").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Continue saves the default microphone in place of the missing one, and the call stays on
        // the defaults.
        await Until(() => ConfigLoader.LoadConfigFile().Device.AudioInputDeviceName == "Microphone", "the default saved");
        Assert.Equal(("Microphone", "Speaker"), Bridge(app));
        await app.Stop();
    }

    [AvaloniaFact]
    public async Task Group_share_joins_the_group_and_archives_and_mutes_it()
    {
        await using var dave = await DavesEvents();
        var app = await Start(Carol);
        await app.Send(PwaMessageCode.OutgoingCall, new CallArgument { callType = CallTypeConstants.Audio, groupId = "g-team", participantList = [CalleeOf(User("dave"))] });
        // Waits for Dave's status of the group that carries a string group_share_url, and takes
        // that URL.
        string share = (string)(await dave.Next(s => (string)s["group_id"] == "g-team" && s["group_share_url"]?.Type == Newtonsoft.Json.Linq.JTokenType.String, "the group share url"))["group_share_url"];
        await Until(() => app.Vm.IsInAudioRoom, "the Janus room");
        // Dave only reports RINGING, so the group steps below do not rely on him connecting.
        await (await Calls.Peer.SignIn(User("dave"))).Status(app.Vm.RoomResponse.RoomId, "RINGING");
        // Set once the group was joined and its thread archived and muted at the stand-in.
        await Until(() => app.Field<string>("_groupShareUrl") == share, "the group joined, archived and muted");
        await app.Stop();
    }

    /// <summary>
    /// Reads two private layers: the harness's AudioBridge service, then its integration. It yields
    /// (null, null) until the integration exists, so Until can poll it from the start.
    /// </summary>
    private static (string, string) Bridge(Calls.CallHarness app) =>
        Field(app.Field<object>("_audioBridgeService"), "_audio_integration") is Sharp.Janus.Client.Integration.JanusAudioBridgePluginIntegration a ? (a.AudioInputName, a.AudioOutputName) : default;

    /// <summary>
    /// Finds combo boxes by their order in the window's visual tree.
    /// </summary>
    private static ComboBox Combo(Window window, int index) => window.GetVisualDescendants().OfType<ComboBox>().ElementAt(index);

    /// <summary>A disposed bitmap has let go of its pixels.</summary>
    private static bool Released(Bitmap bitmap) => Record.Exception(() => bitmap.Size) is NullReferenceException;
}
