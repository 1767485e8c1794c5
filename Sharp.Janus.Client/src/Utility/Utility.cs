/*
 * Serialization helpers over Newtonsoft.Json. Stringify turns a request into JSON text.
 * ParseResponse returns data.id from a success reply, or otherwise throws a JanusException built
 * from the reply's error.
 */
using Newtonsoft.Json;
using Sharp.Janus.Client.ResponseRequest;

namespace Sharp.Janus.Client.Utility;

public class Utility
{
    public static string Stringify(JanusBaseRequest msg)
    {
        var payload = JsonConvert.SerializeObject(msg);
        return payload;
    }

    public static long ParseResponse(JanusBaseResponse response)
    {
        
        if (response.janus == "success")
        {
            return response.data.id;
        }
        else
        {
            throw new JanusException(response.error);
        }
    }
}
