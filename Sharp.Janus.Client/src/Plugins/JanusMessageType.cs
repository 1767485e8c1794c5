/*
 * String constants used when building Janus requests: MessageType holds values for the top-level
 * janus field (MESSAGE and DETACH_PLUGIN are used by the plugin senders), and EventType holds SIP
 * plugin event names.
 */
using Newtonsoft.Json;
namespace Sharp.Janus.Client.Plugins
{
    /// <summary>
    /// SET is also used as a body request value by SendSetRequestMessage; the SIP senders write
    /// "register", "call" and "accept" as literals rather than reading these constants.
    /// </summary>
    public class MessageType
    {
        public const string CREATE_SESSION = "create";
        public const string ATTACH_PLUGIN = "attach";
        public const string DETACH_PLUGIN = "detach";
        public const string KEEPALIVE = "keepalive";
        public const string REGISTER_USER = "register";
        public const string MESSAGE = "message";
        public const string HANG_UP = "hangup";
        public const string PEER_LIST = "list";
        public const string SET = "set";
        public const string SIP_CALL = "call";
        public const string SIP_ACCEPT = "accept";
    }

    public class EventType
    {
        public const string SIP_REGISTERED = "registered";
        public const string SIP_REGISTERING = "registering";
        public const string SIP_UNREGISTERED = "unregistered";
        public const string SIP_CALLING = "calling";
        public const string SIP_INCOMING_CALL = "incomingcall";
        public const string SIP_RINGING = "ringing";
        public const string SIP_ACCEPTED = "accepted";
        public const string SIP_PROFRESS = "progress";
        public const string SIP_UPDATING = "updating";
        public const string SIP_ACCEPTING = "accepting";
    }
}
