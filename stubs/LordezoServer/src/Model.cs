// Part of LordezoServer, the stand-in for the product's Lordezo backend: settings and in-memory state.
using System.Text.Json.Serialization;

namespace LordezoServer;

public class Settings
{
    public string JanusHttpUrl { get; set; }
    public string JanusWebSocketUrl { get; set; }
    public string MqttHost { get; set; }
    public int MqttPort { get; set; }
    public string MqttWebSocketUrl { get; set; }
    public string TopicPrefix { get; set; }
    public string WebUrl { get; set; }
    public string Otp { get; set; }
    public int AccessTokenMinutes { get; set; }
    public List<User> Users { get; set; } = [];
}

public class User
{
    public string UserId { get; set; }
    public string LinkId { get; set; }
    public string Name { get; set; }
    public string Phone { get; set; }
    public string Avatar { get; set; }
}

/// <summary>An issued token: kind verify, access or refresh; Pair is the other token of its pair.</summary>
public record Token(User User, string Kind, DateTime Expires, string DeviceId, string Pair);

/// <summary>A client error, answered with its status and message in the endpoint's error envelope.</summary>
public class Fail(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public class Plugin
{
    public string PluginName { get; set; }
    public long Room { get; set; }
    public string ServerUrl { get; set; }
}

public class Participant
{
    public string Status { get; set; }
    public string UserId { get; set; }
    public string LinkId { get; set; }
    public string UserName { get; set; }
    public string Avatar { get; set; }
    public long? PublisherId { get; set; }
    public bool Audio { get; set; } = true;
    public bool Video { get; set; }
    public bool ScreenShare { get; set; }
    public bool? OwnerAudioPref { get; set; }
    public string AddedBy { get; set; }
    public string DeviceType { get; set; }
    public int Sequence { get; set; }

    /// <summary>Seconds since the participant connected (0 before).</summary>
    public long Duration => ConnectedAt == null ? 0 : (long)(DateTime.UtcNow - ConnectedAt.Value).TotalSeconds;

    [JsonIgnore]
    public DateTime? ConnectedAt { get; set; }
}

public class Room
{
    public string RoomId { get; set; }
    public string CallType { get; set; }
    public bool AlwaysOn { get; set; }
    public string RoomType { get; set; }
    public string Status { get; set; }
    public string GroupId { get; set; }
    public bool IsShareable { get; set; }
    public string GroupShareUrl { get; set; }
    public string WebPassword { get; set; }
    public string Owner { get; set; }
    public int Sequence { get; set; }
    public List<Plugin> Plugins { get; set; } = [];
    public List<Participant> Participants { get; set; } = [];
}
