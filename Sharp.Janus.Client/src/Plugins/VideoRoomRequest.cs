/*
 * Wraps a VideoRoomMessage in an envelope with janus as passed and a new GUID transaction; the
 * videoroom plugin then sets session_id and handle_id before serializing.
 */
using System;
using Sharp.Janus.Client.ResponseRequest;
using Sharp.Janus.Client.Plugins;
namespace Sharp.Janus.Client.Plugins
{
    public class VideoRoomRequest : JanusRequestWithSession
    {
        public long handle_id { get; set; }
        public VideoRoomMessage body { get; set; }
       
        public static VideoRoomRequest GetVideoRoomRequest(string janus, VideoRoomMessage payload, string apiSecret = null, string token = null)
        {
           string guid = Guid.NewGuid().ToString();
            VideoRoomRequest request = new VideoRoomRequest();
            request.janus = janus;
            request.transaction = guid;
            request.body = payload;
            return request;
        }
    }
}
