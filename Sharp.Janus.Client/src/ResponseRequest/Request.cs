/*
 * Plugin messages addressed to one handle: CallRequest wraps a Payload body, SetRequest wraps a
 * SetMessage body, and SdpRequest extends CallRequest with a jsep. Each factory makes its own GUID
 * transaction, which callers can read back from the returned object's transaction property to
 * match the reply. session_id and handle_id stay 0 until they are set.
 */
using CSharp.WebRTC.Interfaces;

namespace Sharp.Janus.Client.ResponseRequest;

public class CallRequest : JanusRequestWithSession
{
    public long handle_id { get; set; }
    public Payload body { get; set; }
    
    public static CallRequest GetCallRequest(string janus, Payload payload, string? apiSecret = null,
        string? token = null)
    {
        var transaction = Guid.NewGuid().ToString();
        CallRequest callRequest = new CallRequest();
        callRequest.janus = janus;
        callRequest.transaction = transaction;
        callRequest.body = payload;
        return callRequest;
    }
}

public class SetRequest : JanusRequestWithSession
{
    public long handle_id { get; set; }
    public SetMessage body { get; set; }
    
    public static SetRequest GetSetRequest(string janus, SetMessage payload, string? apiSecret = null,
        string? token = null)
    {
        var transaction = Guid.NewGuid().ToString();
        SetRequest setRequest = new SetRequest();
        setRequest.janus = janus;
        setRequest.transaction = transaction;
        setRequest.body = payload;
        return setRequest;
    }
}


public class SdpRequest : CallRequest
{
    public Jsep jsep { get; set; }
    
    /// <summary>
    /// Inherits CallRequest's handle_id and body, so the serialized message is a call request with
    /// an added jsep field.
    /// </summary>
    public static SdpRequest GetSdpRequest(string janus, Payload payload, Jsep jsep, string? apiSecret = null,
        string? token = null)
    {
        var transaction = Guid.NewGuid().ToString();
        SdpRequest sdpRequest = new SdpRequest();
        sdpRequest.janus= janus;
        sdpRequest.transaction = transaction;
        sdpRequest.body = payload;
        sdpRequest.jsep = jsep;
        return sdpRequest;
    }
}
