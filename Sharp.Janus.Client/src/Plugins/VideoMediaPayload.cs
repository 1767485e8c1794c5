/*
 * Media body for publish or start; the factory copies the request name and always sets video true,
 * audio false and data false.
 */
namespace Sharp.Janus.Client.Plugins
{
    public class VideoMediaPayload
    {
        public string request { get; set; }
        public bool video { get; set; }
        public bool audio { get; set; }
        public bool data { get; set; }


        public static VideoMediaPayload GetVideoMediaPayload(string request)
        {
            VideoMediaPayload msg = new VideoMediaPayload();
            msg.request = request;
            msg.video = true;
            msg.audio = false;
            msg.data = false;
            return msg;
        }
    }
}
