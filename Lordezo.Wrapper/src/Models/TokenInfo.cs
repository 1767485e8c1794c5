namespace Lordezo.Wrapper.Models
{
    /// <summary>
    /// A user's session tokens (access_token, refresh_token, user_id, user_device_id).
    /// </summary>
    public class TokenInfo
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string UserId { get; set; }
        public string UserDeviceId { get; set; }
    }
}
