/*
 * Base envelope for video media requests, holding handle_id and a VideoMediaPayload body. Its
 * factory fills janus, the body and a new GUID transaction, and the jsep subclass builds on it.
 */
using System;
using Sharp.Janus.Client.ResponseRequest;
namespace Sharp.Janus.Client.Plugins
{
    public class PublishVideoMediaRequestWithOutJsep : JanusRequestWithSession
    {
        public long handle_id { get; set; }
        public VideoMediaPayload body { get; set; }

        public static PublishVideoMediaRequestWithOutJsep GetVideoPublishMediaWithOutJsepRequest(string janus, VideoMediaPayload body)
        {
            string guid = Guid.NewGuid().ToString();
            PublishVideoMediaRequestWithOutJsep request = new PublishVideoMediaRequestWithOutJsep();
            request.janus = janus;
            request.transaction = guid;
            request.body = body;
            return request;
        }
    }
}
