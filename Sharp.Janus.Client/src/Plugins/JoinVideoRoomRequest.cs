/*
 * Wraps a publisher join body in a message envelope with a fresh GUID transaction and inherits
 * handle_id from JoinRoomRequest; callers set the session and handle ids afterward.
 */
using System;
using Sharp.Janus.Client.ResponseRequest;
namespace Sharp.Janus.Client.Plugins
{
    public class JoinVideoRoomRequest : JoinRoomRequest
    {
        public JoinRoomMessage body { get; set; }
        public static JoinVideoRoomRequest GetJoinRoomRequest(JoinRoomMessage roomMsg)
        {
            string guid = Guid.NewGuid().ToString();
            JoinVideoRoomRequest request = new JoinVideoRoomRequest();
            request.janus = "message";
            request.transaction = guid;
            request.body = roomMsg;
            return request;
        }
    }
}
