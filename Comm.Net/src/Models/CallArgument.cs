/*
 * Plain settable data for a call request, used as the payload of PwaRequest: the call type, Callee
 * participants, user identity and tokens, and group, room and team identifiers.
 */
namespace Comm.Net.Models
{
    public class CallArgument
    {
        public int callType { get; set; }
        public Callee[] participantList { get; set; }
        public string pwaName { get; set; }
        public string pwaAvatarUrl { get; set; }
        public string pwaUserId { get; set; }
        public string pwaDeviceId { get; set; }
        public string accessToken { get; set; }
        public string refreshToken { get; set; }
        public string groupId { get; set; }
        public string roomId { get; set; }
        public string web_password { get; set; }
        public bool huddle_push { get; set; }
        public bool always_on { get; set; }
        /// <summary>
        /// Unlike the other flags, this one defaults to true when left unset.
        /// </summary>
        public bool enableCamera { get; set; } = true;
        public string pwaLinkId { get; set; }
        public string teamId { get; set; }
    }
}
