namespace Comm.Net.Models
{
    /// <summary>
    /// The int call types of CallArgument.callType and RequestedCallType: 0 audio, 1 video.
    /// </summary>
    public static class CallTypeConstants
    {
        public const int Audio = 0;
        public const int Video = 1;
    }
}
