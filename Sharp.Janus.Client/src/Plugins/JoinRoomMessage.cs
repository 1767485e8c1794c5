/*
 * Builds the body of a videoroom join. It sets request to join and copies the room, role, display
 * name, mute flag and an optional publisher id.
 */
namespace Sharp.Janus.Client.Plugins
{
    public class JoinRoomMessage
    {
        public string request { get; set; }
        public string ptype { get; set; }
        public long room { get; set; }
        public string display { get; set; }
        public bool muted { get; set; }
        public long? id { get; set; }

        public static JoinRoomMessage GetJoinRoomMessage(long roomId, string displayName, long? publisherId, string joinType, bool muted)
        {
            JoinRoomMessage joinRoomMsg = new JoinRoomMessage();
            joinRoomMsg.request = VideoRoomRequestType.JOIN;
            joinRoomMsg.ptype = joinType;
            joinRoomMsg.room = roomId;
            joinRoomMsg.display = displayName;
            joinRoomMsg.muted = muted;
            // A null publisherId leaves id null; for example, publisherId 42 sets id to 42.
            if(publisherId != null)
            {
                joinRoomMsg.id = publisherId;
            }
            return joinRoomMsg;
        }
    }
}
