/*
 * Body that asks to stop the streams of one feed in a room; the factory fixes request to
 * unsubscribe and copies the room, feed and streams.
 */
namespace Sharp.Janus.Client.Plugins
{
    public class UnubscribeMessage
    {
        public long feed { get; set; }
        public string request { get; set; }
        public long room { get; set; }
        public JanusStream[] streams { get; set; }

        public static UnubscribeMessage GetUnubscribeMessage(long roomId, long feed, JanusStream[] streams)
        {
            UnubscribeMessage unsubscribeMessage = new UnubscribeMessage { request = VideoRoomRequestType.UNSUBSCRIBE, feed = feed, room = roomId, streams = streams};
            return unsubscribeMessage;
        }
    }
}
