namespace Lordezo.Wrapper.Models
{
    /// <summary>
    /// The v1 reply and error body: {"message": "..."}.
    /// </summary>
    public class BaseResponse
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// The v2 envelope; errors come as {"error": {"detail": "..."}}.
    /// </summary>
    public class Response
    {
        public ErrorInfo Error { get; set; }

        public class ErrorInfo
        {
            public string Detail { get; set; }
        }
    }

    /// <summary>
    /// The v2 envelope of a success: {"success": ...}.
    /// </summary>
    public class Response<T> : Response
    {
        public T Success { get; set; }
    }

    public class Group
    {
        public string group_id { get; set; }
    }

    /// <summary>
    /// Body of v2/userpref: {"prefs": {"archived": ..., "muted": ...}}.
    /// </summary>
    public class UserPreference
    {
        public Prefs Prefs { get; set; }
    }

    public class Prefs
    {
        public bool Archived { get; set; }
        public bool Muted { get; set; }
    }

    public class InProgressRoomsResponse
    {
    }

    public class VerifyRoomPasswordResponse
    {
    }

    public class MqttConfig
    {
    }
}
