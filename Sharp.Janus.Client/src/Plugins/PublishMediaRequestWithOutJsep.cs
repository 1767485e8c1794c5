/*
 * Envelope for media requests that carry no SDP, such as unpublish. The factory fills janus, a
 * fresh GUID transaction and a MediaPayload body, and leaves the ids to the caller.
 */
using System;
using Sharp.Janus.Client.ResponseRequest;
namespace Sharp.Janus.Client.Plugins
{
    public class PublishMediaRequestWithOutJsep : JanusRequestWithSession
    {
        public long handle_id { get; set; }
        public MediaPayload body  { get; set; }

        public static PublishMediaRequestWithOutJsep GetPublishMediaWithOutJsepRequest(string janus, MediaPayload body)
        {
            string guid = Guid.NewGuid().ToString();
            PublishMediaRequestWithOutJsep request = new PublishMediaRequestWithOutJsep();
            request.janus = janus;
            request.transaction = guid;
            request.body = body;
            return request;
        }
    }
}
