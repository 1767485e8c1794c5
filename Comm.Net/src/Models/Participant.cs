/*
 * One member's state within a room status: identifiers, name, avatar, audio, video and
 * screen-share flags, device type, sequence and duration. The publisher_id and owner_audio_pref
 * fields are nullable, so absent values stay null instead of becoming zero or false.
 */
using System.Text.Json.Serialization;

namespace Comm.Net.Models
{
    public class Participant
    {
        public string status { get; set; }
        public string user_id { get; set; }
        public string link_id { get; set; }
        public string user_name { get; set; }
        public string web_user_id { get; set; }
        public string avatar { get; set; }
        public long? publisher_id { get; set; }
        public bool audio { get; set; }
        public bool video { get; set; }
        public bool screen_share { get; set; }
        public bool? owner_audio_pref { get; set; }
        public string added_by { get; set; }
        public string device_type { get; set; }
        public int sequence { get; set; }
        public long duration { get; set; }
    }
}
