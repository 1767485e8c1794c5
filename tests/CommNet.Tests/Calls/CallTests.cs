using System.Net.Sockets;
using System.Reactive.Linq;
using System.Text;
using Avalonia.Headless.XUnit;
using Comm.Net;
using Comm.Net.Configuration;
using Comm.Net.Models;
using Comm.Net.ViewModels;
using CommNet.Tests.App;
using CommNet.Tests.Lordezo;
using Lordezo.Wrapper.Models;
using MQTT.Client;
using Newtonsoft.Json;
using Xunit;

namespace CommNet.Tests.Calls;

/// <summary>
/// The call view model as Program and App join it (Globals from appsettings.json and config.yaml, the
/// call-argument file of a stand-in sign-in, its window), commanded over its TCP port as the web app does,
/// against the Lordezo stand-in, mosquitto and Janus.
/// </summary>
[Collection("Globals")]
public class CallTests : IClassFixture<LordezoFixture>
{
    private static readonly Callee Bob = new() { id = "u-bob", linkId = "l-bob", name = "Bob" };

    [AvaloniaFact]
    public async Task Grid_pages_home_next_previous_over_more_participants_than_a_page()
    {
        var (vm, _) = await StartApp();
        vm.Window.Show();
        for (int i = 0; i < 8; i++)
            vm.VideoViewModels.Add(new VideoViewModel { UserId = "u" + i, LinkId = "l" + i, UserName = "User " + i, Status = "Connecting" });

        await vm.HomePageCommand.Execute().FirstAsync();
        int size = vm.ParticipantGridColumnCount * vm.ParticipantGridRowCount;
        Assert.InRange(size, 1, 6);
        int pages = (8 + size - 1) / size;
        AssertPage(vm, 1, size, pages);

        for (int page = 2; page <= pages; page++)
        {
            await vm.NextPageCommand.Execute().FirstAsync();
            AssertPage(vm, page, size, pages);
        }
        await vm.NextPageCommand.Execute().FirstAsync();        // past the last page it stays there
        AssertPage(vm, pages, size, pages);

        await vm.PreviousPageCommand.Execute().FirstAsync();
        AssertPage(vm, pages - 1, size, pages);
        await vm.HomePageCommand.Execute().FirstAsync();
        AssertPage(vm, 1, size, pages);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Outgoing_call_to_a_busy_callee_ends_after_the_busy_tone_as_on_another_call()
    {
        var (vm, port) = await StartApp();
        var roomId = await CallBob(vm, port);
        Assert.Equal((int)CallDirectionEnum.Outgoing, vm.CallDirection);

        var bob = LordezoFixture.Manager(await LordezoFixture.SignIn("+15550000002"));
        await bob.UpdateBusyStatusAsync(roomId);

        // Busy tone for five seconds, then the call ends
        await Ended(vm, 20);
        Assert.Equal("On another call", vm.LastCallDuration);
        Assert.Equal(-1, vm.CallDirection);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Outgoing_call_declined_by_the_callee_ends()
    {
        var (vm, port) = await StartApp();
        var roomId = await CallBob(vm, port);

        var bobToken = await LordezoFixture.SignIn("+15550000002");
        await LordezoFixture.Manager(bobToken).DeclineCallAsync(roomId, bobToken.AccessToken);

        await Ended(vm, 20);
        Assert.Equal("Declined", vm.LastCallDuration);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Outgoing_call_nobody_answers_ends_after_a_minute_as_no_answer()
    {
        var (vm, port) = await StartApp();
        await CallBob(vm, port);

        await Ended(vm, 75);
        Assert.Equal("No Answer", vm.LastCallDuration);
        vm.Dispose();
    }

    /// <summary>Waits for EndCall's teardown to reach the reset of the call's state.</summary>
    private static async Task Ended(AudioCallViewModel vm, int seconds)
    {
        await Until(() => vm.RoomResponse == null, seconds, "the call never ended");
        Assert.True(vm.IsCallEnded);
    }

    private static void AssertPage(AudioCallViewModel vm, int page, int size, int pages)
    {
        Assert.Equal(page, vm.PaginationInfo.CurrentPageNumber);
        Assert.Equal(vm.VideoViewModels.Skip((page - 1) * size).Take(size), vm.GridParticipants);
        Assert.Equal(page > 1, vm.PaginationInfo.CanGoBack);
        Assert.Equal(page < pages, vm.PaginationInfo.CanGoNext);
    }

    /// <summary>Alice calls Bob (audio) over the TCP port; returns the room once the stand-in made it.</summary>
    private static async Task<string> CallBob(AudioCallViewModel vm, int port)
    {
        await Send(port, new PwaRequest { requestType = PwaMessageCode.OutgoingCall, payload = new CallArgument { callType = CallTypeConstants.Audio, participantList = [Bob] } });
        await Until(() => vm.RoomResponse?.RoomId != null, 20, "no room was created");
        return vm.RoomResponse.RoomId;
    }

    /// <summary>Alice's app started as Program.Main and App do, on a free port.</summary>
    private static async Task<(AudioCallViewModel, int)> StartApp()
    {
        MarkupTests.UseAppResources();
        ConfigLoader.Init();
        ConfigLoader.LoadConfig("Production");
        Globals.MqttConfiguration = new MqttConfigurationLoader().LoadMqttConfiguration();
        Comm.Net.Utility.ConfigChecker.CheckConfig();
        Comm.Net.Utility.Utility.InitializeDevices();
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Globals.Port = port;

        TokenInfo alice = await LordezoFixture.SignIn("+15550000001");
        string file = Path.GetTempFileName();
        File.WriteAllText(file, JsonConvert.SerializeObject(new CallArgument
        {
            pwaUserId = alice.UserId, pwaLinkId = "l-alice", pwaName = "Alice", pwaDeviceId = alice.UserDeviceId,
            accessToken = alice.AccessToken, refreshToken = alice.RefreshToken,
        }));
        var vm = new AudioCallViewModel(["", "", file]);
        ViewModelBase.ShowAudioCallWindow(null, vm);
        Assert.False(File.Exists(file));
        await Task.Delay(1000);                    // the MQTT subscription is made in the background
        return (vm, port);
    }

    private static async Task Send(int port, PwaRequest request)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(request)));
    }

    private static async Task Until(Func<bool> done, int seconds, string what)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < end, what);
    }
}
