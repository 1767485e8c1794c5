using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace Lordezo.Wrapper.Models
{
    /// <summary>
    /// Written as "audio" or "video" (the call_type of rooms and of the MQTT room status); a voice
    /// call is an audio call.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum CallType
    {
        Voice = 0,
        // Declared after Voice: of equal values Json.NET writes the last one, so 0 goes out as "audio".
        Audio = Voice,
        Video = 1,
    }

    public class CreateRoomRequest
    {
        public string TeamId { get; set; }
        public bool AlwaysOn { get; set; }
        public CallType CallType { get; set; }
        public bool Huddle_Push { get; set; }
        public List<string> Participants { get; set; }
        public string GroupId { get; set; }
        public string RoomId { get; set; }
    }

    public class CreateRoomResponse
    {
        public string RoomId { get; set; }
        public CallType CallType { get; set; }
        public List<Plugin> Plugins { get; set; }
        public string InitialRoom { get; set; }
        public string Status { get; set; }
        public bool AlwaysOn { get; set; }
        public string WebPassword { get; set; }
        public string RoomType { get; set; }
        public string GroupId { get; set; }
        public bool IsShareable { get; set; }
        public string Owner { get; set; }
        public string WebUrl { get; set; }

        /// <summary>
        /// The room part of a call message's content; the caller adds status, type, id and
        /// participants.
        /// </summary>
        public MessagePayload ToCallMessagePayload()
        {
            return new MessagePayload { RoomId = RoomId, GroupId = GroupId, Plugins = Plugins };
        }
    }

    /// <summary>
    /// A Janus room of a Lordezo room: plugin_name ("audiobridge" or "videoroom"), room, server_url
    /// (the Janus WebSocket URL).
    /// </summary>
    public class Plugin
    {
        public string PluginName { get; set; }
        public long Room { get; set; }
        public string ServerUrl { get; set; }
    }

    public class CallAccessToken
    {
        public string Identity { get; set; }
        public string RoomToken { get; set; }
    }

    public class ParticipantDataPayload
    {
        public long PublisherId { get; set; }
        public bool Audio { get; set; }
        public bool Video { get; set; }
        public bool screen_share { get; set; }
    }

    public class UpdateParticipantDataRequest
    {
        public string RoomId { get; set; }
        public string Identity { get; set; }
        public ParticipantDataPayload Payload { get; set; }
    }
}
