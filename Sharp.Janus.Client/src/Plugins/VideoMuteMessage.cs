/*
 * Configure body with media flags. The factory copies the request name, sets video to isMute
 * exactly as given and always sets audio to false.
 */
namespace Sharp.Janus.Client.Plugins
{
    public class VideoMuteMessage
    {
        public string request { get; set; }
        public bool audio { get; set; }
        public bool video { get; set; }



        public static VideoMuteMessage GetVideoMuteMessage(string messageType, bool isMute)
        {
            VideoMuteMessage videoMessage = new VideoMuteMessage();
            videoMessage.request = messageType;
            videoMessage.audio = false;
            videoMessage.video = isMute;
            return videoMessage;
        }
    }
}
