/*
 * Target types for Json.NET when videoroom events are deserialized. The outer message holds the
 * sender, jsep and plugin data. That data carries the room, ids, status fields, errors, joining
 * info and the publisher and participant lists.
 */
using CSharp.WebRTC.Interfaces;
using Sharp.Janus.Client.ResponseRequest;
namespace Sharp.Janus.Client.Plugins
{
    public class VideoRoomEventMessage : JanusBaseResp
    {
        public string type { get; set; }
        public bool receiving { get; set; }
        public string ExceptionMessage { get; set; }
        public long sender { get; set; }
        /// <summary>
        /// Nested under plugindata.data, matching the layout of the event JSON.
        /// </summary>
        public VideoRoomPluginData plugindata { get; set; }
        public Jsep jsep { get; set; }
    }

    public class VideoRoomPluginData
    {
        public string plugin { get; set; }
        public VideoRoomData data { get; set; }
    }

    public class VideoRoomData
    {
        public string videoroom { get; set; }
        public long room { get; set; }
        public long id { get; set; }
        /// <summary>
        /// Reads 0 when the event lacks this field, since the type is a non-nullable long.
        /// </summary>
        public long private_id { get; set; }
        public string configured { get; set; }
        public string started { get; set; }
        /// <summary>
        /// Typed as object, so any JSON value deserializes here without a type error.
        /// </summary>
        public object unpublished { get; set; }
        public object leaving { get; set; }
        public string mid { get; set; }
        public int? substream { get; set; }
        public string error_code { get; set; }
        public string error { get; set; }
        public JoiningMessage joining { get; set; }
        /// <summary>
        /// Each publisher lists its streams as JanusStream pairs of feed and mid.
        /// </summary>
        public Publisher[] publishers { get; set; }
        public Participant[] participants { get; set; }

    }

    public class JoiningMessage
    {
        public long id { get; set; }
        public string display { get; set; }
    }

    public class Publisher
    {
        public long id { get; set; }
        public string display { get; set; }
        public string video_codec { get; set; }
        public string audio_codec { get; set; }
        public JanusStream[] streams { get; set; }
    }

}
