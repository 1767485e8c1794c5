/*
 * Display data for an incoming call, carried by IncomingCallUsersMessage.
 */
namespace Comm.Net.Models
{
    public class IncomingCallUserInfo
    {
        public string UserName { get; set; }
        public bool IsGroup { get; set; }
        public string AvatarUrl { get; set; }
    }
}
