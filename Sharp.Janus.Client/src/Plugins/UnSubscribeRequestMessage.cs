/*
 * Wraps an unsubscribe body in a message envelope with a fresh GUID transaction. The caller fills
 * session_id and handle_id before serializing, as UnSubscribe in the videoroom plugin does.
 */
using System;
using Sharp.Janus.Client.ResponseRequest;
using Newtonsoft.Json;
using Phoenix;
using Sharp.Janus.Client.AbstractClasses;

namespace Sharp.Janus.Client.Plugins
{
    public class UnSubscribeRequestMessage : JanusRequestWithSession
    {
        public long handle_id { get; set; }
        public UnubscribeMessage body { get; set; }

        public static UnSubscribeRequestMessage GetUnSubscribeRequestMessage( UnubscribeMessage roomMsg)
        {
            string guid = Guid.NewGuid().ToString();
            UnSubscribeRequestMessage request = new UnSubscribeRequestMessage();
            request.janus = "message";
            request.transaction = guid;
            request.body = roomMsg;
            return request;
        }
    }
}
