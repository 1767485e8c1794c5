/*
 * String names used by the videocall plugin for requests, results and events, from registered and
 * incomingcall to hangup and slowlink. ICE_CANDIDATE maps to trickle and VIDEO_CALL to call, so
 * the constant names differ from their values.
 */
namespace Sharp.Janus.Client.Plugins
{
    public class VideoCallEventType
    {
        public const string REGISTERED = "registered";
        public const string VIDEO_CALL = "call";
        public const string OFFER = "offer";
        public const string ANSWER = "answer";
        public const string ACCEPT_VIDEO_CALL = "accept";
        public const string ACCEPTED_VIDEO_CALL = "accepted";
        public const string ICE_CANDIDATE = "trickle";
        public const string CALLING = "calling";
        public const string INCOMING_CALL = "incomingcall";
        public const string HANG_UP = "hangup";
        public const string WEB_RTC_UP = "webrtcup";
        public const string EVENT = "event";
        public const string ATTACHED = "attached";
        public const string DETACHED = "detached";
        public const string SET = "set";
        public const string SLOW_LINK = "slowlink";

    }
}
