/*
 * Shape of a plugin event as received: the sending handle id, the plugin's data with a result
 * holding an event name, a username and a string list, and an optional jsep.
 */
using CSharp.WebRTC.Interfaces;
using Newtonsoft.Json;

namespace Sharp.Janus.Client.ResponseRequest;

public class EventMessage:JanusBaseResp
{
    public long sender { get; set; }
    public PluginData plugindata { get; set; }
    public Jsep? jsep { get; set; }
}



public class PluginData
{
    public string plugin { get; set; }
    public VideoCallData data { get; set; }
}

public class VideoCallData
{
    public string videocall { get; set; }
    public ResultDatsa result { get; set; }
}

public class ResultDatsa
{
    public string @event { get; set; }
    public string username { get; set; }
    public string[] list { get; set; }
}
