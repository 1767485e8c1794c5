/*
 * Subscriber join body: request join, plus the role, room, display name and stream list; the
 * inherited muted and id fields stay at their defaults.
 */
namespace Sharp.Janus.Client.Plugins
{
    public class SubscriberJoinMessage : JoinRoomMessage
    {
        public JanusStream[] streams { get; set; }

        public static SubscriberJoinMessage GetSubscriberJoinMessage(long roomId, string joinType, long feed, string display, JanusStream[] streams)
        {
            SubscriberJoinMessage joinRoomMsg = new SubscriberJoinMessage { request = VideoRoomRequestType.JOIN, ptype = joinType, room = roomId, display = display, streams = streams };
            return joinRoomMsg;
        }
}
}
