/*
 * Envelope for subscribe bodies. The factory sets janus as passed, a new GUID transaction and the
 * body; session_id and handle_id are assigned afterward.
 */
using System;
using Sharp.Janus.Client.ResponseRequest;
namespace Sharp.Janus.Client.Plugins
{
    public class SubscribeRequest : JanusRequestWithSession
    {
        public long handle_id { get; set; }
        public SubscribeMessage body { get; set; }

        public static SubscribeRequest GetSubscribeRequest(string janus, SubscribeMessage body)
        {
            string guid = Guid.NewGuid().ToString();
            SubscribeRequest request = new SubscribeRequest { janus = janus, transaction = guid, body = body };
            return request;
        }
    }
}
