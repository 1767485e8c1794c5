/*
 * Envelope for mute bodies. The factory sets janus from its message argument, a fresh GUID
 * transaction and the body; MuteVideo adds the session, handle and token afterward.
 */
using System;
using Sharp.Janus.Client.ResponseRequest;
using Newtonsoft;
using Newtonsoft.Json;
namespace Sharp.Janus.Client.Plugins
{
    public class VideoMuteRequest : JanusRequestWithSession
    {
        public long handle_id { get; set; } 
        public VideoMuteMessage body { get; set; }

        public static VideoMuteRequest GetVideoMuteRequest(string message, VideoMuteMessage body)
        {
            VideoMuteRequest request = new VideoMuteRequest();
           string guid =  Guid.NewGuid().ToString();
            request.janus = message;
            request.transaction = guid;
            request.body = body;
            return request;
        }
    }
}
