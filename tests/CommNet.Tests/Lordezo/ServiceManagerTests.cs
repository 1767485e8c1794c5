using System.Net;
using System.Text.Json.Nodes;
using Lordezo.Wrapper.Models;
using Lordezo.Wrapper.Net.Http.Exceptions;
using Lordezo.Wrapper.Services.Base.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static CommNet.Tests.Lordezo.LordezoFixture;

namespace CommNet.Tests.Lordezo;

/// <summary>
/// Lordezo.Wrapper's ServiceManager, set up as the app sets it up, against the Lordezo stand-in, the local Janus and
/// mosquitto: the REST calls of a call's life and the room status each one publishes.
/// </summary>
[Collection("Lordezo")]
public class ServiceManagerTests(LordezoFixture fixture)
{
    private const string Alice = "+15550000001", Bob = "+15550000002", Carol = "+15550000003";

    /// <summary>
    /// Picks a user's entry from a status's participants. First throws when the user is absent, so
    /// a missing member fails the test there.
    /// </summary>
    private static JToken Member(JObject status, string userId) => status["participants"]!.First(p => (string)p["user_id"] == userId);

    [Fact]
    public async Task Sms_sign_in_gives_tokens_and_refusals_become_ServiceException_with_the_message()
    {
        var alice = await SignIn(Alice);
        Assert.Equal("u-alice", alice.UserId);
        Assert.False(string.IsNullOrEmpty(alice.AccessToken) || string.IsNullOrEmpty(alice.RefreshToken));

        var manager = Manager(null);
        // A phone with no user is refused at the login step, before any OTP, with 404.
        var unknown = await Assert.ThrowsAsync<ServiceException>(() => manager.LoginSmsAsync("+19990000000", "d", "n", "desktop"));
        Assert.Equal((HttpStatusCode.NotFound, "No user with this phone number"), (unknown.StatusCode, unknown.Message));
        // A real verify token is needed to reach the OTP check, so Bob logs in properly before the
        // wrong code is sent.
        var verify = await manager.LoginSmsAsync(Bob, "d", "n", "desktop");
        var wrongOtp = await Assert.ThrowsAsync<ServiceException>(() => manager.VerifySmsAsync("000000", "d", verify.VerifyToken));
        Assert.Equal((HttpStatusCode.BadRequest, "Invalid OTP"), (wrongOtp.StatusCode, wrongOtp.Message));
    }

    /// <summary>
    /// Alice calls Bob, then adds Carol through InitiateCallAsync. The test checks the Waiting
    /// statuses, the Janus rooms and the access key.
    /// </summary>
    [Fact]
    public async Task Outgoing_call_makes_the_Janus_rooms_rings_the_callees_and_gives_an_access_key()
    {
        TokenInfo alice = await SignIn(Alice), bob = await SignIn(Bob), carol = await SignIn(Carol);
        // Both subscriptions exist before CreateRoomAsync, so Bob's Waiting status and Carol's
        // later one are caught.
        await using var bobEvents = await CallEvents.Subscribe(fixture.TopicPrefix, bob.UserId);
        await using var carolEvents = await CallEvents.Subscribe(fixture.TopicPrefix, carol.UserId);
        var manager = Manager(alice);

        // Only Bob is invited here. Carol reaches the room later through InitiateCallAsync.
        var room = await manager.CreateRoomAsync(new CreateRoomRequest { CallType = CallType.Video, Participants = ["l-bob"] });
        Assert.Equal((CallType.Video, "l-alice"), (room.CallType, room.Owner));
        // Next skips any status of other rooms or with Bob in another state, until Bob is Waiting
        // in this room.
        var ringing = await bobEvents.Next(room.RoomId, bob.UserId, "Waiting");
        Assert.Equal("l-alice", (string)Member(ringing, bob.UserId)["added_by"]);
        Assert.Equal("video", (string)ringing["call_type"]);

        // Single also asserts that the room has exactly one plugin of each name.
        var audio = room.Plugins.Single(p => p.PluginName == "audiobridge");
        var video = room.Plugins.Single(p => p.PluginName == "videoroom");
        Assert.Equal("ws://127.0.0.1:8188", audio.ServerUrl);
        var joinedAudio = await JanusHttp.Join("janus.plugin.audiobridge", new JsonObject { ["request"] = "join", ["room"] = audio.Room });
        Assert.Equal("joined", (string)joinedAudio["audiobridge"]);
        var joinedVideo = await JanusHttp.Join("janus.plugin.videoroom", new JsonObject { ["request"] = "join", ["ptype"] = "publisher", ["room"] = video.Room });
        Assert.Equal("joined", (string)joinedVideo["videoroom"]);

        // As AudioCallViewModel.InitLordezoOutgoingCall builds it; a receiver not yet in the room is added and rung.
        var payload = room.ToCallMessagePayload();
        payload.CallType = CallIncomingType.Start;
        var request = new CallMessageRequest
        {
            RoomId = room.RoomId,
            Receivers = [new MessageBin { To = "l-carol", Payload = new MessageData { From = alice.UserId, ContentType = ContentType.Call,
                Type = ConversationType.Chat, MessageId = Guid.NewGuid().ToString(), ContentJson = JsonConvert.SerializeObject(payload) } }]
        };
        // Carol was not in Participants, so the Waiting status on her topic below can only come
        // from this call.
        Assert.Equal("success", (await manager.InitiateCallAsync(request)).Message);
        Assert.Equal("l-alice", (string)Member(await carolEvents.Next(room.RoomId, carol.UserId, "Waiting"), carol.UserId)["added_by"]);

        // The key names the caller by her signed-in user id.
        var key = await manager.GetAccessKeyAsync(room.RoomId);
        Assert.Equal(alice.UserId, key.Identity);
        Assert.False(string.IsNullOrEmpty(key.RoomToken));
    }

    /// <summary>
    /// Bob joins Alice's audio call, moves through Ringing and Connected, sends media flags and
    /// switches to video; each step is seen on Alice's topic.
    /// </summary>
    [Fact]
    public async Task Callee_join_status_media_flags_and_switch_to_video_reach_the_caller()
    {
        TokenInfo alice = await SignIn(Alice), bob = await SignIn(Bob);
        await using var aliceEvents = await CallEvents.Subscribe(fixture.TopicPrefix, alice.UserId);
        var room = await Manager(alice).CreateRoomAsync(new CreateRoomRequest { CallType = CallType.Audio, Participants = ["l-bob"] });

        // The incoming side joins with the room id from the Waiting status and gets the same Janus rooms.
        var asBob = Manager(bob);
        // Passing the RoomId joins the existing room instead of making one. The plugin rooms must
        // match in the same order.
        var joined = await asBob.CreateRoomAsync(new CreateRoomRequest { RoomId = room.RoomId, CallType = CallType.Audio, Participants = [] });
        Assert.Equal(room.Plugins.Select(p => p.Room), joined.Plugins.Select(p => p.Room));
        // Statuses are sent upper-case and published in mixed case: "RINGING" comes back as
        // "Ringing".
        await asBob.UpdateStatusAsync(room.RoomId, "RINGING");
        await aliceEvents.Next(room.RoomId, bob.UserId, "Ringing");
        await asBob.UpdateStatusAsync(room.RoomId, "CONNECTED");
        await aliceEvents.Next(room.RoomId, bob.UserId, "Connected");
        var unknown = await Assert.ThrowsAsync<ServiceException>(() => asBob.UpdateStatusAsync(room.RoomId, "DANCING"));
        Assert.Equal("Unknown status", unknown.Message);

        await asBob.UpdateParticipantDataAsync(new UpdateParticipantDataRequest
        {
            RoomId = room.RoomId, Identity = "Bob",
            Payload = new ParticipantDataPayload { PublisherId = 4242, Audio = false, Video = true, screen_share = true }
        });
        // Waits by publisher_id rather than by status, because a flags update leaves Bob's status
        // unchanged. FirstOrDefault with ?. makes statuses without Bob compare as null and be
        // skipped instead of throwing.
        var flags = Member(await aliceEvents.Next(s => (long?)s["participants"]!.FirstOrDefault(p => (string)p["user_id"] == bob.UserId)?["publisher_id"] == 4242,
            "Bob's media flags"), bob.UserId);
        Assert.Equal((false, true, true), ((bool)flags["audio"], (bool)flags["video"], (bool)flags["screen_share"]));

        // The switch shows up as the room's call_type turning "video", with no participant status
        // involved.
        var switched = await asBob.SwitchToVideoCallAsync(room.RoomId);
        Assert.False(string.IsNullOrEmpty(switched.Success.Message));
        await aliceEvents.Next(s => (string)s["room_id"] == room.RoomId && (string)s["call_type"] == "video", "call type video");
    }

    [Fact]
    public async Task Decline_busy_remove_and_terminate_are_published_and_end_the_room()
    {
        TokenInfo alice = await SignIn(Alice), bob = await SignIn(Bob), carol = await SignIn(Carol);
        await using var aliceEvents = await CallEvents.Subscribe(fixture.TopicPrefix, alice.UserId);
        await using var carolEvents = await CallEvents.Subscribe(fixture.TopicPrefix, carol.UserId);
        var asAlice = Manager(alice);
        var room = await asAlice.CreateRoomAsync(new CreateRoomRequest { CallType = CallType.Audio, Participants = ["l-bob", "l-carol"] });

        // Decline takes the callee's access token as an argument, in addition to the one set on
        // the manager.
        await Manager(bob).DeclineCallAsync(room.RoomId, bob.AccessToken);
        await aliceEvents.Next(room.RoomId, bob.UserId, "Declined");
        var asCarol = Manager(carol);
        await asCarol.UpdateBusyStatusAsync(room.RoomId);
        await aliceEvents.Next(room.RoomId, carol.UserId, "Busy");

        // Carol is a participant but not the owner, so removal is refused with 403.
        var notOwner = await Assert.ThrowsAsync<ServiceException>(() => asCarol.RemoveParticipantAsync(room.RoomId, bob.UserId));
        Assert.Equal((HttpStatusCode.Forbidden, "Only the room owner can remove participants"), (notOwner.StatusCode, notOwner.Message));
        // Manager(carol) put Carol's token into the wrapper's shared state, so a manager with
        // Alice's token is made again before acting as owner.
        asAlice = Manager(alice);
        await asAlice.RemoveParticipantAsync(room.RoomId, carol.UserId);
        // The removed user hears of it on her own topic, as Disconnected.
        await carolEvents.Next(room.RoomId, carol.UserId, "Disconnected");

        await asAlice.TerminateRoomAsync(room.RoomId);
        // Termination is marked by the room-level "status" field, not by a participant's status.
        var ended = await aliceEvents.Next(s => (string)s["room_id"] == room.RoomId && (string)s["status"] == "TERMINATED", "the room terminated");
        // Carol was removed before the end, so only the owner and Bob remain, in that order, all
        // Disconnected.
        Assert.Equal(["u-alice", "u-bob"], ended["participants"]!.Select(p => (string)p["user_id"]));
        Assert.All(ended["participants"]!, p => Assert.Equal("Disconnected", (string)p["status"]));
        var gone = await JanusHttp.Join("janus.plugin.audiobridge", new JsonObject { ["request"] = "join", ["room"] = room.Plugins[0].Room });
        Assert.NotNull(gone["error_code"]);
        var unknown = await Assert.ThrowsAsync<ServiceException>(() => asAlice.GetAccessKeyAsync(room.RoomId));
        Assert.Equal((HttpStatusCode.NotFound, "Room not found"), (unknown.StatusCode, unknown.Message));
    }

    /// <summary>
    /// A group call's Waiting status carries a share id. Bob joins the group with it, then sets
    /// thread preferences; refusals from the v2 calls are checked.
    /// </summary>
    [Fact]
    public async Task Group_call_offers_its_share_id_to_join_and_the_thread_can_be_archived_and_muted()
    {
        TokenInfo alice = await SignIn(Alice), bob = await SignIn(Bob);
        await using var bobEvents = await CallEvents.Subscribe(fixture.TopicPrefix, bob.UserId);
        string groupId = "group-" + Guid.NewGuid().ToString("N");
        // Setting GroupId is what puts group_share_url into the Waiting status read below.
        var room = await Manager(alice).CreateRoomAsync(new CreateRoomRequest { CallType = CallType.Audio, GroupId = groupId, Participants = ["l-bob"] });
        string share = (string)(await bobEvents.Next(room.RoomId, bob.UserId, "Waiting"))["group_share_url"];

        var asBob = Manager(bob);
        // The share id resolves to the group the call was made in.
        var group = await asBob.JoinGroupAsync(share);
        Assert.Equal(groupId, group.Success.group_id);
        var prefs = await asBob.UpdatePrefAsync("THREAD", groupId, new UserPreference { Prefs = new Prefs { Archived = true, Muted = true } });
        Assert.True(prefs.Success);

        // v2 errors carry their message in error.detail.
        var noGroup = await Assert.ThrowsAsync<ServiceException>(() => asBob.JoinGroupAsync("no-such-share"));
        Assert.Equal((HttpStatusCode.NotFound, "Group not found"), (noGroup.StatusCode, noGroup.Message));
        var noPrefs = await Assert.ThrowsAsync<ServiceException>(() => asBob.UpdatePrefAsync("THREAD", groupId, new UserPreference()));
        Assert.Equal("prefs is required", noPrefs.Message);
    }

    /// <summary>
    /// Sets a stale access token with a live refresh token, so the call first fails and the wrapper
    /// must refresh. The same pair again, with the refresh token now spent, must end the session.
    /// </summary>
    [Fact]
    public async Task Expired_access_token_is_refreshed_and_the_call_retried_and_a_refused_refresh_ends_the_session()
    {
        var first = await SignIn(Alice);
        var manager = Manager(first);
        var second = await manager.RefreshTokenAsync(first.RefreshToken);   // the first access token is no longer valid
        // Stale access token, unused refresh token: GetInProgressRoomsAsync succeeds only if the
        // wrapper refreshes and retries.
        manager.SetTokenInfo(new TokenInfo { UserId = first.UserId, AccessToken = first.AccessToken, RefreshToken = second.RefreshToken });
        Assert.NotNull(await manager.GetInProgressRoomsAsync());
        // That refresh used up the second refresh token.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => manager.RefreshTokenAsync(second.RefreshToken));

        // TokenExpired is a static event, so the handler is removed in finally to keep it from
        // outliving this test.
        string expired = null;
        EventHandler<string> onExpired = (_, message) => expired = message;
        LordezoTokenProvider.TokenExpired += onExpired;
        try
        {
            // Same stale pair again, but its refresh token is spent. The refresh is refused, the
            // call fails with 401, and TokenExpired is raised.
            manager.SetTokenInfo(new TokenInfo { UserId = first.UserId, AccessToken = first.AccessToken, RefreshToken = second.RefreshToken });
            var refused = await Assert.ThrowsAsync<ServiceException>(() => manager.GetInProgressRoomsAsync());
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Equal("Token expired.", expired);
        }
        finally
        {
            LordezoTokenProvider.TokenExpired -= onExpired;
        }
    }
}
