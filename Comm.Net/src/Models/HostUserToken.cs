/*
 * Pairs an access token with its refresh token as plain settable strings.
 */
namespace Comm.Net.Models
{
    internal class HostUserToken
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
