/*
 * Runs whole calls through one user's app while the other user acts through the REST API and MQTT.
 * The scenarios are outgoing and incoming calls, busy and unanswered outcomes, declines and missed
 * calls, a group ring, a malformed TCP request, joining a call from continuity, and hanging up by
 * closing the window. Where statuses are checked, the peer is signed in and subscribed to its MQTT
 * events before the app starts, so nothing the app publishes is missed. Until polls every
 * condition, and the harness reads or sets private view model fields by reflection. The Globals
 * collection keeps these tests from running at the same time as other tests in that collection.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using Comm.Net;
using Comm.Net.Models;
using Comm.Net.Views;
using Comm.Net.ViewModels;
using CommNet.Tests.Lordezo;
using CSharp.WebRTC.Interfaces;
using Sharp.Janus.Client.Plugins;
using Xunit;
using static CommNet.Tests.Calls.CallHarness;

namespace CommNet.Tests.Calls;

/// <summary>
/// The jobs of a call through one user's app (TCP, MQTT, its windows' clicks) with the other user at the
/// stand-in, mosquitto and Janus. Janus's webrtcup and media notices are raised on the app's own handles
/// (<see cref="CallHarness.JanusNotice{TPlugin}"/>): without media transport Janus never sends them here.
/// </summary>
[Collection("Globals")]
public class CallFlowTests : IClassFixture<LordezoFixture>
{
    /// <summary>
    /// The theory runs the same flow once for an audio call and once for a video call.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(CallTypeConstants.Audio)]
    [InlineData(CallTypeConstants.Video)]
    public async Task Outgoing_call_rings_the_callee_joins_Janus_and_times_the_answered_call(int callType)
    {
        var bob = await Peer.SignIn(Bob);
        await using var bobEvents = await bob.Events();
        await using var alice = await Start(Alice);
        await alice.Call(callType, CalleeOf(Bob));

        // RoomResponse is filled in asynchronously after the TCP request, so the room id is polled
        // for.
        await Until(() => alice.Vm.RoomResponse?.RoomId != null, "the room");
        string room = alice.Vm.RoomResponse.RoomId;
        // Next waits for an event in that room about that user with that status; Waiting is the
        // callee's status while it rings.
        var rung = await bobEvents.Next(room, Bob.UserId, "Waiting");
        Assert.Equal(callType == CallTypeConstants.Video ? "video" : "audio", (string)rung["call_type"]);
        // The callee's added_by must be the caller's link id.
        Assert.Equal(Alice.LinkId, (string)rung["participants"]!.First(p => (string)p["user_id"] == Bob.UserId)["added_by"]);
        Assert.True(alice.Vm.Window.IsVisible);
        await Until(() => alice.Vm.VideoViewModels.Count == 2, "the two tiles");
        Assert.Equal(["Alice", "Bob"], alice.Vm.VideoViewModels.Select(v => v.UserName));
        Assert.True(await TonePlaying(), "no outgoing ringtone");
        // Both Janus rooms are joined for either call type.
        await Until(() => alice.Vm.IsInAudioRoom && alice.Vm.IsInVideoRoom, "the Janus rooms");

        // Media up: Alice's app reports her connected, and on a video call her camera feeds her tile.
        alice.JanusNotice<JanusAudioBridgePlugin>("webrtcup");
        // Connected is expected only after both the AudioBridge and the VideoRoom handles report
        // webrtcup.
        alice.JanusNotice<JanusVideoRoomPlugin>("webrtcup");
        await bobEvents.Next(room, Alice.UserId, "Connected");
        var self = alice.Vm.VideoViewModels[0];
        if (callType == CallTypeConstants.Video)
            await Until(() => self.RemoteVideo != null, "camera frames on Alice's tile");
        else
            Assert.Null(self.RemoteVideo);

        // Bob's app answers: the ringtone stops and the call is timed; Bob hangs up and the call ends.
        await bob.Status(room, "CONNECTED");
        // The timer shows 00:02 only if counting started once the callee reported CONNECTED; up to
        // 10 seconds are allowed.
        await Until(() => alice.Vm.CallTime == "00:02", "the call timer", 10);
        Assert.False(await TonePlaying(), "the ringtone goes on");
        // A null status posts decline-call, which ends the call on the caller's side.
        await bob.Status(room, null);
        await alice.Ended();
        Assert.Equal("Call Ended", alice.Vm.RoomType);
        // A duration of 2 to 9 seconds allows for the time between the timer check and the end.
        Assert.Matches("^00:0[2-9]$", alice.Vm.LastCallDuration);
    }

    [AvaloniaFact]
    public async Task Incoming_call_rings_with_the_caller_and_accepting_connects_both_sides()
    {
        var alice = await Peer.SignIn(Alice);
        await using var aliceEvents = await alice.Events();
        await using var bob = await Start(Bob);
        string room = (string)(await alice.CreateRoom("video", Bob.LinkId))["room_id"];

        await aliceEvents.Next(room, Bob.UserId, "Ringing");
        // The incoming-call window is a private field that is set once the ring reaches the app.
        await Until(() => bob.Field<IncomingCallView>("_incomingCallView") != null, "the incoming-call window");
        var view = bob.Field<IncomingCallView>("_incomingCallView");
        await Until(() => view.IsVisible && ((IncomingCallViewModel)view.DataContext).Name == "Alice", "the caller's name");
        Assert.Equal("CommChat video call", ((IncomingCallViewModel)view.DataContext).IncomingCallType);
        Assert.True(await TonePlaying(), "no ringtone");
        // The app must not join the audio room until the call is accepted.
        Assert.False(bob.Vm.IsInAudioRoom, "joined the audio room before the call was accepted");

        // Alice's app has her media up: her tile joins Bob's call.
        await alice.Status(room, "CONNECTED");
        // The caller's tile appears once the caller reports CONNECTED, even before the callee
        // accepts.
        await Until(() => bob.Vm.VideoViewModels.Any(v => v.UserName == "Alice"), "Alice's tile");

        // The click handler is called directly, with a null sender and null event args.
        view.Accept_Button_Clicked(null, null);
        await Until(() => bob.Vm.IsInAudioRoom, "the audio room");
        bob.JanusNotice<JanusAudioBridgePlugin>("webrtcup");
        await aliceEvents.Next(room, Bob.UserId, "Connected");
        // A media notice saying audio is being received; the call timer is expected to run after
        // it.
        bob.JanusNotice<JanusAudioBridgePlugin>("media", new { type = "audio", receiving = true });
        await Until(() => bob.Vm.CallTime == "00:02", "the call timer", 10);

        // EndCallCommand is an observable command, and FirstAsync awaits its first result.
        await bob.Vm.EndCallCommand.Execute().FirstAsync();
        await aliceEvents.Next(room, Bob.UserId, "Disconnected");
        await bob.Ended();
        // CallerName is still set after the call state has been reset.
        Assert.Equal(("Alice", "Call Ended"), (bob.Vm.CallerName, bob.Vm.RoomType));
        Assert.Matches("^00:0[2-9]$", bob.Vm.LastCallDuration);
    }

    [AvaloniaFact]
    public async Task Outgoing_call_to_a_busy_callee_ends_after_the_busy_tone_and_an_unanswered_one_after_a_minute()
    {
        var bob = await Peer.SignIn(Bob);
        await using var alice = await Start(Alice);
        await alice.Call(CallTypeConstants.Audio, CalleeOf(Bob));
        await Until(() => alice.Vm.IsInAudioRoom, "the first call");
        // The peer declines as busy, naming the room the app created.
        await bob.Post("janus-voip/busy-decline", new { room_id = alice.Vm.RoomResponse.RoomId });
        // The busy decline stops the ringtone and sets its timer field to null.
        await Until(() => alice.Field<System.Timers.Timer>("_ringtoneTimer") == null, "the ringtone stopped");
        Assert.True(await TonePlaying(), "no busy tone");
        await alice.Ended();                       // after five seconds of it
        Assert.Equal("On another call", alice.Vm.LastCallDuration);

        await alice.Call(CallTypeConstants.Audio, CalleeOf(Bob));
        await Until(() => alice.Vm.IsInAudioRoom, "the second call");
        // With 58 of the 60 seconds counted, the no-answer end comes about two seconds later
        // instead of after a minute.
        alice.SetField("_ringtoneTime", 58);       // the ringtone timer's count: 58 of its 60 seconds gone
        await alice.Ended();
        Assert.Equal("No Answer", alice.Vm.LastCallDuration);
    }

    [AvaloniaFact]
    public async Task Declining_or_missing_an_incoming_call_declines_it_for_the_caller()
    {
        var alice = await Peer.SignIn(Alice);
        await using var aliceEvents = await alice.Events();
        await using var bob = await Start(Bob);
        IncomingCallView view = null;
        // The decline button and closing the window without an answer must both reach the caller
        // as Declined.
        foreach (bool decline in new[] { true, false })
        {
            string room = (string)(await alice.CreateRoom("audio", Bob.LinkId))["room_id"];
            var last = view;
            // The lambda assigns the outer view, and comparing it with the last one makes the
            // second pass wait for a new window instance.
            await Until(() => (view = bob.Field<IncomingCallView>("_incomingCallView")) != null && view != last, "the incoming-call window");
            await Until(() => view.IsVisible, "the window shown");
            if (decline)
                view.Closed_Button_Clicked(null, null);
            else
                view.Close();                      // closed without an answer: a missed call
            await aliceEvents.Next(room, Bob.UserId, "Declined");
            // The reset must be complete before the next pass creates a new room.
            await Until(() => bob.Vm.RoomResponse == null, "Bob's call state reset");
            Assert.False(view.IsVisible);
        }
    }

    [AvaloniaFact]
    public async Task Incoming_call_from_the_caller_with_one_more_rings_as_a_group_and_declining_it_releases_Janus()
    {
        var alice = await Peer.SignIn(Alice);
        await using var aliceEvents = await alice.Events();
        await using var bob = await Start(Bob);
        // Passing two link ids besides the caller's makes this a group ring.
        string room = (string)(await alice.CreateRoom("audio", Bob.LinkId, "l-dave"))["room_id"];
        await Until(() => bob.Field<IncomingCallView>("_incomingCallView") != null, "the incoming-call window");
        var view = bob.Field<IncomingCallView>("_incomingCallView");
        await alice.Status(room, "CONNECTED");
        await Until(() => bob.Vm.VideoViewModels.Any(v => v.UserName == "Alice"), "Alice's tile");
        await Task.Delay(1000);                    // the names of the same status
        var incoming = (IncomingCallViewModel)view.DataContext;
        // The incoming view joins the caller names with a comma and a space and flags the call as
        // a group call.
        Assert.Equal(("Alice, Dave", true), (incoming.Name, incoming.IsGroupCall));

        view.Closed_Button_Clicked(null, null);
        await aliceEvents.Next(room, Bob.UserId, "Declined");
        await Until(() => bob.Vm.RoomResponse == null, "Bob's call state reset");
        // Declining releases the Janus session and clears the MQTT service's room id.
        Assert.Null(bob.Field<Sharp.Janus.Client.JanusSession>("_janusSession"));
        Assert.Null(bob.Field<Comm.Net.Services.MqttService>("_globalMqtt").RoomId);
    }

    [AvaloniaFact]
    public async Task A_request_that_is_not_json_is_ignored_and_the_next_one_is_served()
    {
        // The config is kept for the whole test, since a settings window is opened below.
        using var config = InCall.InCallApp.KeepConfig();
        await using var alice = await Start(Alice);
        using (var client = new System.Net.Sockets.TcpClient())
        {
            await client.ConnectAsync("127.0.0.1", alice.Port);
            // Raw bytes that are not JSON; the client is disposed straight after, which closes the
            // connection.
            await client.GetStream().WriteAsync("not json"u8.ToArray());
        }
        // The pause gives the server time to read and drop the bad request.
        await Task.Delay(500);
        // A valid request afterwards shows the server still accepts and serves connections.
        await alice.Send(PwaMessageCode.ShowConfig, new CallArgument());
        await Until(() => alice.Field<SettingWindow>("_settingWindow")?.IsVisible == true, "the settings window");
        alice.Field<SettingWindow>("_settingWindow").Close();
    }

    [AvaloniaFact]
    public async Task Joined_from_continuity_the_app_is_in_the_call_and_answers_another_call_busy()
    {
        // The callee signs in as a web peer to create the room, then the app starts as the same
        // user.
        var bobOnTheWeb = await Peer.SignIn(Bob);
        var alice = await Peer.SignIn(Alice);
        await using var aliceEvents = await alice.Events();
        await using var bob = await Start(Bob);
        var web = await bobOnTheWeb.CreateRoom("audio", Alice.LinkId);     // Bob's call with Alice, on the web
        string room = (string)web["room_id"];
        await alice.Status(room, "CONNECTED");

        // Joining from continuity passes the web room's id and web_password, with no participants
        // listed.
        await bob.Send(PwaMessageCode.JoinFromContinuity, new CallArgument { callType = CallTypeConstants.Audio, roomId = room, web_password = (string)web["web_password"], participantList = [] });
        await Until(() => bob.Vm.IsInAudioRoom, "the audio room");
        // CallDirection is an int, so the enum value is cast for the comparison.
        Assert.Equal((room, (int)CallDirectionEnum.Continuity), (bob.Vm.RoomResponse.RoomId, bob.Vm.CallDirection));
        Assert.True(bob.Vm.Window.IsVisible);
        Assert.Single(bob.Vm.VideoViewModels, v => v.UserName == "Bob");

        // Media up: the call is timed; another call meanwhile is answered busy and this one goes on.
        bob.JanusNotice<JanusAudioBridgePlugin>("webrtcup");
        // Up to 10 seconds are allowed for the timer to show 00:01.
        await Until(() => bob.Vm.CallTime == "00:01", "the call timer", 10);
        string other = (string)(await alice.CreateRoom("audio", Bob.LinkId))["room_id"];
        // While in one call, the app answers a second room with Busy, and its first room stays
        // current.
        await aliceEvents.Next(other, Bob.UserId, "Busy");
        Assert.Equal(room, bob.Vm.RoomResponse?.RoomId);
    }

    [AvaloniaFact]
    public async Task Closing_the_window_hangs_up_and_the_next_call_starts_afresh()
    {
        // A STUN server is added to the global ICE list to check that a hang-up leaves that list
        // alone; the finally block removes it again.
        var stun = new RTCIceServer(null, null, "stun:127.0.0.1:3478");
        Globals.IceServers.Add(stun);
        try
        {
            var bob = await Peer.SignIn(Bob);
            await using var bobEvents = await bob.Events();
            await using var alice = await Start(Alice);

            // Two callees make it a group call with its one-minute timer (the stand-in leaves the caller's own link out).
            await alice.Call(CallTypeConstants.Audio, CalleeOf(Bob), CalleeOf(Alice));
            await Until(() => alice.Vm.IsInAudioRoom, "the first call");
            string first = alice.Vm.RoomResponse.RoomId;
            // Closing the window hangs up and sends Disconnected for the caller.
            alice.Vm.Window.Close();
            await bobEvents.Next(first, Alice.UserId, "Disconnected");
            await alice.Ended();
            Assert.False(alice.Vm.Window.IsVisible);
            Assert.Contains(stun, Globals.IceServers);
            // Each timer must be either null or disabled after the end.
            foreach (string timer in new[] { "_groupCallTimer", "_ringtoneTimer", "_busyTimer", "_callDurationTimer" })
                Assert.False(alice.Field<System.Timers.Timer>(timer)?.Enabled == true, timer + " of the old call still runs");

            await alice.Call(CallTypeConstants.Audio, CalleeOf(Bob));
            await Until(() => alice.Vm.IsInAudioRoom, "the second call");
            string second = alice.Vm.RoomResponse.RoomId;
            // The second call gets a new room id.
            Assert.NotEqual(first, second);
            Assert.Equal(["Alice", "Bob"], alice.Vm.VideoViewModels.Select(v => v.UserName));
            // A call request made during a call is ignored, so after the pause the room id must be
            // unchanged.
            await alice.Call(CallTypeConstants.Video, CalleeOf(Bob));    // while in a call, another is not started
            await Task.Delay(1000);
            Assert.Equal(second, alice.Vm.RoomResponse.RoomId);

            // The End button before anyone answered: the caller ends the room for everyone.
            await alice.Vm.EndCallCommand.Execute().FirstAsync();
            // Ending before anyone answered ends the room for the callee too, which the callee
            // sees as Disconnected.
            await bobEvents.Next(second, Bob.UserId, "Disconnected");
            await alice.Ended();
            Assert.Equal("Call Ended", alice.Vm.RoomType);
        }
        finally
        {
            // The server is removed so other tests in the collection see the ICE list as it was.
            Globals.IceServers.Remove(stun);
        }
    }
}
