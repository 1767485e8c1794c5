/*
 * Reply data; id holds the new session id or handle id.
 */
using CSharp.WebRTC.Interfaces;

namespace Sharp.Janus.Client.ResponseRequest;

public class JanusBaseData
{
    public long id { get; set; }
}
