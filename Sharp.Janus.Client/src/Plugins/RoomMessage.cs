/*
 * Fields of a room-level request body, extended by VideoRoomMessage, whose factory fills every
 * field.
 */
namespace Sharp.Janus.Client.Plugins
{
   public class RoomMessage
    {
        public string request { get; set; }
        public long room { get; set; }
        public bool permanent { get; set; }
        public string description { get; set; }
        public bool record { get; set; }
        public bool is_private { get; set; }
    }
}
