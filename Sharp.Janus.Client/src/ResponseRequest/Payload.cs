/*
 * Plugin message bodies: Payload holds a request name and a username, and SetMessage holds a
 * request name with audio and video flags. Both factories put their janus argument into the
 * request field, so the body names the plugin request rather than the message type.
 */
using Newtonsoft.Json;

namespace Sharp.Janus.Client.ResponseRequest;

public class Payload
{
    
    public string request { get; set; }
    public string username { get; set; }

    public static Payload GetPayload(string janus, string userName)
    {
        Payload payload = new Payload();
        payload.request = janus;
        payload.username = userName; 
        return payload;
    }

}


public class SetMessage{
    public string request { get; set; }
    public bool audio { get; set; }
    public bool video { get; set; }

    public static SetMessage GetSetMessage(string janus, bool audio, bool video)
    {
        SetMessage message = new SetMessage();
        message.request = janus;
        message.audio = audio;
        message.video = video;
        return message;
    }
}
