// LordezoServer: a stand-in for the product's Lordezo REST backend, which cannot be had. It serves
// every endpoint that Lordezo.Wrapper's ServiceManager calls, with the wire shapes the wrapper sends
// and parses (snake_case, initiate-call camelCase, v1 {"message"} and v2 {"error":{"detail"}} errors).
// Sign-in is a plain stand-in: SMS login for the users in appsettings.json and a fixed OTP; tokens are
// random strings kept in memory, and an unknown or expired one gets 401. Rooms and participants are
// kept in memory; create-room makes the AudioBridge and VideoRoom rooms on the local Janus (HTTP API),
// and every change of a room is published as the room status to <TopicPrefix>/0/<user_id>/call_events.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LordezoServer;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var settings = builder.Configuration.GetSection("Lordezo").Get<Settings>();
var app = builder.Build();
var log = app.Logger;
var janus = new Janus(settings.JanusHttpUrl);
var broker = new Broker(settings, log);
var snake = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

var gate = new object();                                   // guards rooms, groups and participants
var tokens = new ConcurrentDictionary<string, Token>();
var rooms = new Dictionary<string, Room>();
var shares = new Dictionary<string, string>();             // group share id -> group id
var prefs = new ConcurrentDictionary<string, JsonNode>();  // user/type/target -> prefs
string[] statuses = ["Waiting", "Ringing", "Connected", "Declined", "Disconnected", "Busy"];

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

User FindUser(string id) => settings.Users.FirstOrDefault(u => u.UserId == id || u.LinkId == id || u.Phone == id);

object Issue(User user, string device)
{
    string access = NewToken(), refresh = NewToken();
    tokens[access] = new Token(user, "access", DateTime.UtcNow.AddMinutes(settings.AccessTokenMinutes), device, refresh);
    tokens[refresh] = new Token(user, "refresh", DateTime.UtcNow.AddDays(30), device, access);
    return new { AccessToken = access, RefreshToken = refresh, user.UserId, UserDeviceId = device };
}

(string Token, Token Info) Bearer(HttpContext ctx, string kind)
{
    string header = ctx.Request.Headers.Authorization.ToString();
    string token = header.StartsWith("Bearer ") ? header[7..].Trim() : "";
    return tokens.TryGetValue(token, out var t) && t.Kind == kind && t.Expires > DateTime.UtcNow ? (token, t) : (null, null);
}

IResult Error(int status, string message, bool v2) =>
    Results.Json(v2 ? new { error = new { detail = message } } : new { message }, snake, statusCode: status);

async Task<JsonObject> Body(HttpContext ctx)
{
    string text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
}

// Maps an endpoint that needs a bearer access token it issued; Fail becomes the error envelope.
void Api(string method, string path, Func<HttpContext, User, JsonObject, Task<object>> handler, bool v2 = false, string kind = "access")
{
    app.MapMethods(path, [method], async ctx =>
    {
        IResult result;
        var (_, token) = kind == null ? (null, null) : Bearer(ctx, kind);
        try
        {
            result = kind != null && token == null
                ? Error(401, "Token is missing, unknown or expired", v2)
                : Results.Json(await handler(ctx, token?.User, await Body(ctx)), snake);
        }
        catch (Fail f) { result = Error(f.Status, f.Message, v2); }
        catch (Exception e) { log.LogError(e, "{Path}", path); result = Error(502, e.Message, v2); }
        await result.ExecuteAsync(ctx);
    });
}

Room RoomOf(string id)
{
    lock (gate) return rooms.TryGetValue(id ?? "", out var room) ? room : throw new Fail(404, "Room not found");
}

Participant Member(Room room, User user) =>
    room.Participants.FirstOrDefault(p => p.UserId == user.UserId) ?? throw new Fail(403, "Not a participant of this room");

Participant Join(Room room, User user, string status, string addedBy)
{
    var p = new Participant { UserId = user.UserId, LinkId = user.LinkId, UserName = user.Name, Avatar = user.Avatar, AddedBy = addedBy, DeviceType = "desktop" };
    room.Participants.Add(p);
    Set(room, p, status);
    return p;
}

void Set(Room room, Participant p, string status)
{
    p.Status = status;
    p.Sequence = ++room.Sequence;
    p.ConnectedAt = status == "Connected" ? p.ConnectedAt ?? DateTime.UtcNow : null;
}

object Reply(Room r) => new
{
    r.RoomId, r.CallType, r.Plugins, InitialRoom = r.RoomId, r.Status, r.AlwaysOn, r.WebPassword, r.RoomType,
    r.GroupId, r.IsShareable, r.Owner, WebUrl = $"{settings.WebUrl}/{r.RoomId}"
};

// Publishes the room status to every participant's call_events topic; call it outside the lock.
Task Publish(Room r)
{
    string json;
    List<string> users;
    lock (gate)
    {
        json = JsonSerializer.Serialize(new
        {
            r.RoomId, r.Participants, r.Sequence, InitialRoomId = r.RoomId, r.WebPassword, r.AlwaysOn, r.RoomType,
            r.CallType, r.Status, r.GroupId, r.IsShareable, r.GroupShareUrl, r.Plugins
        }, snake);
        users = r.Participants.Select(p => p.UserId).ToList();
    }
    return broker.Publish(users.Select(u => ($"{settings.TopicPrefix}/0/{u}/call_events", json)));
}

// Changes the caller's own participant, then publishes the room.
async Task<object> Change(JsonObject b, User user, Action<Room, Participant> change)
{
    var room = RoomOf((string)b["room_id"]);
    lock (gate) change(room, Member(room, user));
    await Publish(room);
    return new { message = "success" };
}

async Task<object> CreateRoom(User user, JsonObject b)
{
    string id = (string)b["room_id"];
    Room room;
    lock (gate) rooms.TryGetValue(id ?? "", out room);
    if (room != null)
    {
        bool joined = false;
        lock (gate)
            if (!room.Participants.Any(p => p.UserId == user.UserId)) { Join(room, user, "Connecting", user.LinkId); joined = true; }
        if (joined) await Publish(room);
        return Reply(room);
    }

    var callees = (b["participants"] as JsonArray ?? []).Select(n => (string)n).Where(n => !string.IsNullOrEmpty(n))
        .Select(n => FindUser(n) ?? throw new Fail(404, $"Unknown participant {n}")).Where(u => u != user).ToList();
    string callType = (string)b["call_type"] ?? "audio";
    if (callType != "audio" && callType != "video") throw new Fail(400, "call_type must be audio or video");

    long audioRoom = await janus.Request("janus.plugin.audiobridge", new JsonObject { ["request"] = "create" });
    long videoRoom = await janus.Request("janus.plugin.videoroom", new JsonObject { ["request"] = "create", ["publishers"] = 16, ["videocodec"] = "vp9" });
    string groupId = (string)b["group_id"];
    room = new Room
    {
        RoomId = id ?? Guid.NewGuid().ToString("N"), CallType = callType, AlwaysOn = (bool?)b["always_on"] ?? false,
        RoomType = groupId == null ? "call" : "group", Status = "ACTIVE", GroupId = groupId, IsShareable = groupId != null,
        WebPassword = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(), Owner = user.LinkId,
        Plugins =
        [
            new Plugin { PluginName = "audiobridge", Room = audioRoom, ServerUrl = settings.JanusWebSocketUrl },
            new Plugin { PluginName = "videoroom", Room = videoRoom, ServerUrl = settings.JanusWebSocketUrl },
        ],
    };
    lock (gate)
    {
        if (groupId != null)
        {
            room.GroupShareUrl = shares.FirstOrDefault(s => s.Value == groupId).Key ?? NewToken()[..12];
            shares[room.GroupShareUrl] = groupId;
        }
        Join(room, user, "Connecting", user.LinkId);
        foreach (var callee in callees) Join(room, callee, "Waiting", user.LinkId);
        rooms[room.RoomId] = room;
    }
    log.LogInformation("Room {Room} by {User}: audiobridge {Audio}, videoroom {Video}", room.RoomId, user.UserId, audioRoom, videoRoom);
    await Publish(room);
    return Reply(room);
}

app.MapGet("/", () => "Lordezo stand-in");

// Sign-in (a plain stand-in: the phone picks the user, the OTP is the one in the settings).
Api("POST", "/auth/login-sms", (ctx, _, b) =>
{
    var user = settings.Users.FirstOrDefault(u => u.Phone == (string)b["phone"]) ?? throw new Fail(404, "No user with this phone number");
    string verify = NewToken();
    tokens[verify] = new Token(user, "verify", DateTime.UtcNow.AddMinutes(5), (string)b["user_device_id"], null);
    return Task.FromResult<object>(new { VerifyToken = verify });
}, kind: null);
Api("POST", "/auth/verify-sms", (ctx, user, b) =>
{
    var (token, info) = Bearer(ctx, "verify");
    if ((string)b["otp"] != settings.Otp) throw new Fail(400, "Invalid OTP");
    tokens.TryRemove(token, out _);
    return Task.FromResult(Issue(user, (string)b["user_device_id"] ?? info.DeviceId));
}, kind: "verify");
Api("POST", "/auth/refresh", (ctx, user, b) =>
{
    var (token, info) = Bearer(ctx, "refresh");
    tokens.TryRemove(token, out _);
    tokens.TryRemove(info.Pair, out _);   // the access token it was issued with is no longer valid
    return Task.FromResult(Issue(user, info.DeviceId));
}, kind: "refresh");

Api("GET", "/config/mqtt", (ctx, user, b) => Task.FromResult<object>(new
{
    Host = settings.MqttHost, Port = settings.MqttPort, WebsocketUrl = settings.MqttWebSocketUrl, settings.TopicPrefix
}));

Api("POST", "/v2/group/join-group/{share}", (ctx, user, b) =>
{
    lock (gate)
    {
        string groupId = shares.GetValueOrDefault((string)ctx.Request.RouteValues["share"]) ?? throw new Fail(404, "Group not found");
        return Task.FromResult<object>(new { success = new { group_id = groupId } });
    }
}, v2: true);
Api("POST", "/v2/userpref/{type}/{target}", (ctx, user, b) =>
{
    if (b["prefs"] is not JsonObject p) throw new Fail(400, "prefs is required");
    prefs[$"{user.UserId}/{ctx.Request.RouteValues["type"]}/{ctx.Request.RouteValues["target"]}"] = p.DeepClone();
    return Task.FromResult<object>(new { success = true });
}, v2: true);

Api("POST", "/janus-voip/create-room", (ctx, user, b) => CreateRoom(user, b));
Api("POST", "/janus-voip/web-create-room", (ctx, user, b) => CreateRoom(user, b));
Api("GET", "/janus-voip/access-key", (ctx, user, b) =>
{
    var room = RoomOf(ctx.Request.Query["room_id"]);
    lock (gate) Member(room, user);
    return Task.FromResult<object>(new { Identity = user.UserId, RoomToken = NewToken() });
});
Api("GET", "/janus-voip/in-progress-rooms", (ctx, user, b) =>
{
    lock (gate)
        return Task.FromResult<object>(new
        {
            rooms = rooms.Values.Where(r => r.Participants.Any(p => p.UserId == user.UserId && p.Status is not ("Declined" or "Disconnected" or "Busy")))
                .Select(Reply).ToList()
        });
});
Api("GET", "/janus-voip/room-extension-metadata/{roomId}", (ctx, user, b) =>
{
    var room = RoomOf((string)ctx.Request.RouteValues["roomId"]);
    lock (gate) { Member(room, user); return Task.FromResult(Reply(room)); }
});
Api("POST", "/janus-voip/initiate-call", async (ctx, user, b) =>
{
    var room = RoomOf((string)b["roomId"]);
    var receivers = (b["receivers"] as JsonArray ?? []).Select(r => (string)r?["to"])
        .Select(to => FindUser(to) ?? throw new Fail(404, $"Unknown receiver {to}")).ToList();
    lock (gate)
    {
        Member(room, user);
        foreach (var r in receivers.Where(r => r != user))
        {
            var p = room.Participants.FirstOrDefault(p => p.UserId == r.UserId);
            if (p == null) Join(room, r, "Waiting", user.LinkId);
            else if (p.Status is "Declined" or "Disconnected" or "Busy") { p.AddedBy = user.LinkId; Set(room, p, "Waiting"); }
        }
    }
    await Publish(room);
    return new { message = "success" };
});
Api("POST", "/janus-voip/update-status", (ctx, user, b) =>
{
    string status = statuses.FirstOrDefault(s => s.Equals((string)b["status"], StringComparison.OrdinalIgnoreCase)) ?? throw new Fail(400, "Unknown status");
    return Change(b, user, (room, me) => Set(room, me, status));
});
Api("POST", "/janus-voip/decline-call", (ctx, user, b) =>
    Change(b, user, (room, me) => Set(room, me, me.Status is "Waiting" or "Ringing" ? "Declined" : "Disconnected")));
Api("POST", "/janus-voip/busy-decline", (ctx, user, b) => Change(b, user, (room, me) => Set(room, me, "Busy")));
Api("POST", "/janus-voip/update-participant-data", (ctx, user, b) => Change(b, user, (room, me) =>
{
    var p = b["payload"] as JsonObject ?? throw new Fail(400, "payload is required");
    me.PublisherId = (long?)p["publisher_id"] ?? me.PublisherId;
    me.Audio = (bool?)p["audio"] ?? me.Audio;
    me.Video = (bool?)p["video"] ?? me.Video;
    me.ScreenShare = (bool?)p["screen_share"] ?? me.ScreenShare;
    me.Sequence = ++room.Sequence;
}));
Api("POST", "/janus-voip/update-room-metadata", async (ctx, user, b) =>
{
    string callType = (string)b["call_type"];
    if (callType != "audio" && callType != "video") throw new Fail(400, "call_type must be audio or video");
    await Change(b, user, (room, me) => { room.CallType = callType; room.Sequence++; });
    return new { success = new { message = "Room metadata updated" } };
}, v2: true);
Api("POST", "/janus-voip/remove-participant", async (ctx, user, b) =>
{
    var room = RoomOf((string)b["room_id"]);
    Participant gone;
    lock (gate)
    {
        if (room.Owner != user.LinkId) throw new Fail(403, "Only the room owner can remove participants");
        gone = room.Participants.FirstOrDefault(p => p.UserId == (string)b["user_id"] || p.LinkId == (string)b["user_id"])
            ?? throw new Fail(404, "Participant not found");
        Set(room, gone, "Disconnected");
    }
    await Publish(room);   // the removed one still hears it is disconnected
    lock (gate) room.Participants.Remove(gone);
    return new { message = "success" };
});
Api("POST", "/janus-voip/terminate-room", async (ctx, user, b) =>
{
    var room = RoomOf((string)b["room_id"]);
    lock (gate)
    {
        if (room.Owner != user.LinkId) throw new Fail(403, "Only the room owner can terminate the room");
        foreach (var p in room.Participants) Set(room, p, "Disconnected");
        room.Status = "TERMINATED";
        rooms.Remove(room.RoomId);
    }
    await Publish(room);
    try
    {
        await janus.Request("janus.plugin.audiobridge", new JsonObject { ["request"] = "destroy", ["room"] = room.Plugins[0].Room });
        await janus.Request("janus.plugin.videoroom", new JsonObject { ["request"] = "destroy", ["room"] = room.Plugins[1].Room });
    }
    catch (Exception e) { log.LogWarning("Janus rooms of {Room} not destroyed: {Error}", room.RoomId, e.Message); }
    return new { message = "success" };
});
// Basic <base64 of "room_id:web_password">, the way a web guest opens a room.
Api("POST", "/janus-voip/verify-room-password", (ctx, _, b) =>
{
    string header = ctx.Request.Headers.Authorization.ToString();
    string[] pair = header.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':', 2) : [];
    lock (gate)
        return pair.Length == 2 && rooms.TryGetValue(pair[0], out var room) && room.WebPassword == pair[1]
            ? Task.FromResult(Reply(room))
            : throw new Fail(401, "Wrong room id or password");
}, kind: null);

app.Run();
