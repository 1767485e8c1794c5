/*
 * Wraps a subscriber join body in a message envelope with a new GUID transaction; the caller must
 * set session_id and handle_id after creation.
 */
using System;
using Sharp.Janus.Client.ResponseRequest;
namespace Sharp.Janus.Client.Plugins
{
    public class JoinSubscriberRoomRequest : JanusRequestWithSession
    {
        public long handle_id { get; set; }
        public SubscriberJoinMessage body { get; set; }

        public static JoinSubscriberRoomRequest GetSubscriberJoinRoomRequest(SubscriberJoinMessage roomMsg)
        {
            string guid = Guid.NewGuid().ToString();
            JoinSubscriberRoomRequest request = new JoinSubscriberRoomRequest();
            request.janus = "message";
            request.transaction = guid;
            request.body = roomMsg;
            return request;
        }
    }
}
