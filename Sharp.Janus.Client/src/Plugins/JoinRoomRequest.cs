/*
 * Session envelope plus the handle id that a join is addressed to.
 */
using Sharp.Janus.Client.ResponseRequest;

namespace Sharp.Janus.Client.Plugins
{
    public class JoinRoomRequest : JanusRequestWithSession
    {
        public long handle_id { get; set; }
    }
}
