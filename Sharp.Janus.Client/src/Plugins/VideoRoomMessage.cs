/*
 * Room request body used for create, list, leave and destroy. The factory copies the request,
 * room, permanence and description, and always sets notify_joining and record to true and
 * is_private to false.
 */
namespace Sharp.Janus.Client.Plugins
{
    public class VideoRoomMessage : RoomMessage
    {
        public bool notify_joining { get; set; }

        public static VideoRoomMessage GetVideoRoomCreateMessage(string request,long roomId,bool isPermanent, string description ="")
        {
            VideoRoomMessage roomMessage = new VideoRoomMessage();
            roomMessage.request = request;
            roomMessage.room = roomId;
            roomMessage.permanent = isPermanent;
            roomMessage.description = description;
            roomMessage.notify_joining = true;
            roomMessage.record = true;
            roomMessage.is_private = false;
            return roomMessage;
        }
    }
}
