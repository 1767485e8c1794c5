/*
 * Envelope for configure bodies. The factory sets janus from its message argument, a new GUID
 * transaction and the body; ConfigureVideo then adds the session, handle and token.
 */
using System;
using Sharp.Janus.Client.ResponseRequest;
using Newtonsoft;
using Newtonsoft.Json;
namespace Sharp.Janus.Client.Plugins
{
    public class VideoConfigureRequest : JanusRequestWithSession
    {
        public long handle_id { get; set; } 
        public VideoConfigureMessage body { get; set; }

        public static VideoConfigureRequest GetVideoConfigureRequest(string message, VideoConfigureMessage body)
        {
            VideoConfigureRequest request = new VideoConfigureRequest();
           string guid =  Guid.NewGuid().ToString();
            request.janus = message;
            request.transaction = guid;
            request.body = body;
            return request;
        }
    }
}
