using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Comm.Net.ViewModels;
using CommNet.Tests.Lordezo;
using Xunit;
using static CommNet.Tests.InCall.InCallApp;

namespace CommNet.Tests.InCall;

[Collection("Globals")]
public class InCallTests : IClassFixture<LordezoFixture>
{
    [AvaloniaFact]
    public async Task Mute_and_unmute_reach_Janus_and_the_participant_data()
    {
        var (vm, port) = await Start();
        var carol = await WatchCarolFromDave();
        await Call(vm, port, 0, "dave");
        MediaUp(vm);
        await Until(() => vm.IsAudioWebRTCUp && vm.IsCallConnected, 10, "not connected");

        await vm.MuteCommand.Execute().FirstAsync();
        await Until(() => carol()?.audio == false, 10, "mute not published");
        Assert.True(vm.IsAudioMuted);
        var me = (await AudioBridgeParticipants(vm.AudioBridgeRoomId)).Single(p => (long)p["id"] == vm.Caller);
        Assert.True((bool)me["muted"]);

        await vm.MuteCommand.Execute().FirstAsync();
        await Until(() => carol()?.audio == true, 10, "unmute not published");
        me = (await AudioBridgeParticipants(vm.AudioBridgeRoomId)).Single(p => (long)p["id"] == vm.Caller);
        Assert.False((bool)me["muted"]);
        Stop(vm);
    }

    [AvaloniaFact]
    public async Task Camera_off_and_on_in_a_video_call()
    {
        var (vm, port) = await Start();
        var carol = await WatchCarolFromDave();
        await Call(vm, port, 1, "dave");
        MediaUp(vm);
        await Until(() => vm.VideoViewModels[0].RemoteVideo != null, 10, "no local video");
        await Until(() => carol()?.video == true, 10, "video not published");

        await vm.VideoMuteCommand.Execute().FirstAsync();
        Assert.True(vm.IsVideoMuted);
        await Until(() => carol()?.video == false, 10, "camera off not published");

        await vm.VideoMuteCommand.Execute().FirstAsync();
        Assert.False(vm.IsVideoMuted);
        await Until(() => carol()?.video == true, 10, "camera on not published");
        Stop(vm);
    }

    [AvaloniaFact]
    public async Task Audio_call_switched_to_video()
    {
        var (vm, port) = await Start();
        var carol = await WatchCarolFromDave();
        await Call(vm, port, 0, "dave");
        MediaUp(vm);
        await Until(() => vm.IsCallConnected, 10, "not connected");

        await vm.VideoMuteCommand.Execute().FirstAsync();
        Assert.True(vm.IsVideoCall);
        await Until(() => LastStatus?.call_type == "video", 10, "room not switched to video");
        Assert.All(vm.VideoViewModels, t => Assert.True(t.IsVideoCall));
        Stop(vm);
    }

    [AvaloniaFact]
    public async Task Screen_shared_from_the_picker_and_stopped()
    {
        var (vm, port) = await Start();
        var carol = await WatchCarolFromDave();
        await Call(vm, port, 1, "dave");
        MediaUp(vm);
        await Until(() => carol()?.video == true, 10, "video not published");

        var shown = vm.ScreenShareCommand.Execute().ToTask();
        await Until(() => Field(vm, "_selectScreenWindowViewModel") is SelectScreenWindowViewModel { VideoFeed: not null }, 10, "no picker preview");
        var picker = (SelectScreenWindowViewModel)Field(vm, "_selectScreenWindowViewModel");
        Assert.True(picker.Window.IsVisible);
        Assert.Equal("Screen 1", picker.SelectedScreen.Name);
        await picker.ShareCommand.Execute().FirstAsync();
        await shown;
        await Until(() => carol()?.screen_share == true, 10, "share not published");
        Assert.True(vm.IsSharingScreen);
        Assert.False(vm.IsLocalScreenShareOff);
        await Until(() => vm.VideoViewModels[0].RemoteVideo != null, 10, "no shared screen");

        await vm.ScreenShareCommand.Execute().FirstAsync();
        await Until(() => carol()?.screen_share == false, 10, "stop not published");
        Assert.True(vm.IsLocalScreenShareOff);
        Stop(vm);
    }


}
