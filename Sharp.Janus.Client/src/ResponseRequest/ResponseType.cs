/*
 * String values of a message's janus field, compared with ordinal string equality.
 */
namespace Sharp.Janus.Client.ResponseRequest
{
    public class ResponseType
    {
        public const string SUCCESS = "success";
        public const string ACK = "ack";
        public const string ERROR = "error";
        public const string EVENT = "event";
    }
}
