/*
 * Builds the message that carries one ICE candidate to a plugin handle. GetIceCandidateMesage sets
 * the message type, a fresh GUID transaction and the candidate; session_id and handle_id stay 0
 * until the caller sets them. Candidate fixes its JSON keys to sdpMid, sdpMLineIndex and
 * candidate, whatever the serializer's naming settings are.
 */
using Newtonsoft.Json;

namespace Sharp.Janus.Client.ResponseRequest;

public class IceCadidateRequest : JanusRequestWithSession
{
    public long handle_id { get; set; }
    public Candidate candidate { get; set; }

    public static IceCadidateRequest GetIceCandidateMesage(string janus,Candidate candidate, string? apiSecret = null,
        string? token = null)
    {
        var transaction = Guid.NewGuid().ToString();
        IceCadidateRequest req = new IceCadidateRequest();
        req.janus = janus;
        req.transaction = transaction;
        req.candidate = candidate;
        return req;
    }
    
}

public class Candidate{
    
    [JsonProperty("sdpMid")] public string sdpMid { get; set; }

    [JsonProperty("sdpMLineIndex")] public int sdpMLineIndex { get; set; }

    [JsonProperty("candidate")] public string candidate { get; set; }

public static Candidate GetCandidate(string sdpMid,int sdpMLineIndex,string candidate)
{
        return new Candidate{
            sdpMid=sdpMid,
            sdpMLineIndex=sdpMLineIndex,
            candidate=candidate,
        };
}
}
