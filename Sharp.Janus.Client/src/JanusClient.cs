/*
 * Holds the settings that sessions read back (the transport, ICE server list, API secret, token
 * and keepalive interval) and creates sessions on its single transport. CreateSession passes this
 * object to each JanusSession, which reads ApiSecret, Token and RefreshInterval from it when it
 * builds requests and timers.
 */
using System.Timers;
using CSharp.WebRTC.Interfaces;
using RestSharp;
using Sharp.Janus.Client.AbstractClasses;

namespace Sharp.Janus.Client;

public class JanusClient : IDisposable
{
    private JanusTransport _transport;
    private string _apiSecret;
    private string _token;
    private bool _withCredentials;
    private bool _isUnifiedPlan;
    private bool _usePlanB;
    private bool? _stringIds;

    public string DataChannelDefaultLabel => "JanusDataChannel";

    /// <summary>
    /// Period of each session's keepalive timer; the default of 7 seconds becomes a 7000 ms timer
    /// interval in StartKeepAlive.
    /// </summary>
    public TimeSpan RefreshInterval { get; }
    public string ApiSecret => _apiSecret;
    public string Token => _token;
    public List<RTCIceServer> IceServers => _iceServers;

    private List<RTCIceServer> _iceServers=null;

    public JanusClient(JanusTransport transport,List<RTCIceServer> iceServers, string apiSecret = null, string token = null, bool stringIds = false, bool usePlanB = false, bool isUnifiedPlan = true, int maxEvent = 10, double refreshIntervalInSeconds = 7, bool withCredentials = false)
    {
        _stringIds = stringIds;
        _transport = transport;
        _isUnifiedPlan = isUnifiedPlan;
        _iceServers = iceServers;
        _apiSecret = apiSecret;
        RefreshInterval = TimeSpan.FromSeconds(refreshIntervalInSeconds);
        _withCredentials = withCredentials;
        _isUnifiedPlan = isUnifiedPlan;
        _token = token;
        _usePlanB = usePlanB;
    }

    public JanusSession CreateSession()
    {
        // Every session gets the same transport instance, so all sessions of one client see each
        // other's messages and filter them by transaction, session id and sender.
        JanusSession session = new JanusSession(_transport, this);
        session.Create();
        return session;
    }

    public void Dispose()
    {
        // The list is the caller's (the app hands every call its one shared list), so it is let go,
        // not cleared.
        _iceServers = null;
    }
}
