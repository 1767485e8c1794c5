/*
 * Configure body for a video stream. The factory copies the request name and the substream, and
 * always targets mid 0; a null substream stays null.
 */
namespace Sharp.Janus.Client.Plugins
{
    public class VideoConfigureMessage
    {
        public string request { get; set; }
        public string mid { get; set; }
        public int? substream { get; set; }

        public static VideoConfigureMessage GetVideoConfigureMessage(string message, int? substream, bool isMute)
        {
            VideoConfigureMessage videoMessage = new VideoConfigureMessage();
            videoMessage.request = message;
            videoMessage.mid = "0";
            videoMessage.substream = substream;
            return videoMessage;
        }
    }
}
