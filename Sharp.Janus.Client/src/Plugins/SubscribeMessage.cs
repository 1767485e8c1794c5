/*
 * Subscribe-style body that names a room, a caller-chosen request verb and the streams; inherited
 * join fields such as ptype and display stay at their defaults.
 */
namespace Sharp.Janus.Client.Plugins
{
    public class SubscribeMessage : JoinRoomMessage
    {
        public JanusStream[] streams { get; set; }

        public static SubscribeMessage GetSubscribeMessage(long roomId,string requestType, JanusStream[] streams)
        {
            SubscribeMessage joinRoomMsg = new SubscribeMessage();
            joinRoomMsg.request = requestType;
            joinRoomMsg.room = roomId;
            joinRoomMsg.streams = streams;
            return joinRoomMsg;
        }

    }
}
