namespace Sharp.Janus.Client.Plugins
{
    /// <summary>
    /// The second factory argument is stored in muted.
    /// </summary>
    public class MediaPayload
    {
        public string request { get; set; }
        public bool muted { get; set; }


        public static MediaPayload GetMediaPayload(string request, bool muted)
        {
            MediaPayload msg = new MediaPayload();
            msg.request = request;
            msg.muted = muted;
            return msg;
        }
    }
}
