/*
 * Carries requests and replies over a Phoenix Socket built on a websocket-sharp factory. Send
 * writes only while isConnected is true; OnOpenCallback sets it and OnCloseCallback clears it.
 * Each incoming text is passed unchanged to the base class's message event. After a close,
 * Reconnect schedules a new Connect with a capped backoff for up to ten attempts. Dispose stops
 * this by detaching the handlers before it disconnects. Socket failures in Send and Connect are
 * reported through the base class's server-down event instead of being thrown.
 */
using System;
using Alpha.Logging;
using Newtonsoft.Json;
using Phoenix;
using Sharp.Janus.Client.ResponseRequest;
using System.Threading.Tasks;
using System.Net.WebSockets;
using Newtonsoft.Json.Linq;
using Sharp.Janus.Client.AbstractClasses;

namespace Sharp.Janus.Client.Transports;

public class WebSocketJanusTransport : JanusTransport
{
    /// <summary>
    /// Static, so all instances share one socket: each Connect, from any instance, replaces it, and
    /// Dispose on any instance sets it to null.
    /// </summary>
    private static Socket _socket; // Phoenix Socket
    private const int MaxReconnectAttempts = 10;
    /// <summary>
    /// Written in the socket callbacks and read by Send.
    /// </summary>
    private bool isConnected = false;
    /// <summary>
    /// Counts reconnects since the last successful open; OnOpenCallback resets it to 0.
    /// </summary>
    private int reconnectAttempts = 0;
    private TimeSpan initialReconnectDelay = TimeSpan.FromSeconds(2);
    private TimeSpan maxReconnectDelay = TimeSpan.FromSeconds(5);
    private bool shouldReconnect = true;
    private bool isDisposing = false;
    /// <summary>
    /// Any exception from Connect, such as a malformed URL rejected by the Uri constructor, is
    /// rethrown as a plain Exception that carries only the original message. Failures inside the
    /// socket's own Connect call do not reach here, because Connect catches them.
    /// </summary>
    public WebSocketJanusTransport(string url) : base(url)
    {
        try
        {
            Connect();
        }
        catch (Exception e)
        {
            isConnected = false;
            throw new Exception(e.Message);
        }
    }

    /// <summary>
    /// Subscribes this instance's callbacks to the new socket. If the socket's Connect fails, the
    /// failure is logged and raised as server down, and nothing here schedules a retry.
    /// </summary>
    public void Connect()
    {
        var uri = new Uri(Url);
        
        WebsocketSharpFactory webSocketFactory = new WebsocketSharpFactory();
        _socket = new Socket(webSocketFactory, new Socket.Options()
        {
            
            channelRejoinInterval = TimeSpan.FromMilliseconds(200)
            
        });
        
        _socket.OnOpen += OnOpenCallback;
        _socket.OnClose += OnCloseCallback;
        _socket.OnMessage += OnMessageCallback;

        try
        {
            Log.Information("Trying to connect to Janus Server.");
            _socket.Connect(Url);
        }
        catch (Exception e)
        {
            Log.Information("Connect: While trying to connect -> "+e.Message);
            FireServerDownEvent(e.Message);
        }
    }
    

    public override void Send(string data)
    {
        if (isConnected)
        {
            try
            {
                if (_socket != null && _socket.websocket!=null)
                {
                    // Any message containing the text keepalive is not logged. Data that is not
                    // valid JSON makes JToken.Parse throw; the catch then reports server down and
                    // the data is not sent.
                    if(!data.Contains("keepalive"))
                        Log.Information($"\nSent to Janus:\n{JToken.Parse(data).ToString()}");
                    _socket.websocket.Send(data);   
                }
                
            }
            catch (Exception e)
            {
                Log.Information("Send: "+e.Message);
                FireServerDownEvent(e.Message);
            }
        }
        else
        {
            // Sending before OnOpen has run, or after the socket closed, is reported as server down
            // and the data is discarded.
            FireServerDownEvent("Send: Janus Server not connected.");
        }
    }
    
    private void OnMessageCallback(string message)
    {
        // Parsed only to read its janus type; the raw string is what gets forwarded.
        var janusMessage = JsonConvert.DeserializeObject<JanusBaseResponse>(message);
        if (janusMessage.janus == "trickle")
        {
            //bug report on Janus repo - https://github.com/meetecho/janus-gateway/issues/3300#issue-2457289764
        }
        FireMessageReceivedEvent(message);
    }

   

    private void OnOpenCallback()
    {
        isConnected = true;
        // Resetting here gives the next close a full run of attempts, starting again at the
        // shortest delay.
        reconnectAttempts = 0; // Reset reconnect attempts on successful connection
        Log.Information("Web socket Connected successfully");
        FireWebSocketConnectedEvent();
    }

    private void OnCloseCallback(ushort code,string message)
    {
        Log.Information($"OnCloseCallback -> Code: {code}, Message: {message} {Environment.NewLine}Janus Server not connected.");
        isConnected = false;
        Log.Information($"Trying to reconnect {shouldReconnect}");
        // StopReconnect or Dispose clears shouldReconnect; after that a close only marks the
        // transport disconnected.
        if (shouldReconnect)
        {
            Reconnect();
        }
        
    }
    
    private void Reconnect()
    {
        // Example: attempts 1, 2 and 3 wait 1, 3 and 5 seconds (the third is capped from 7), and
        // attempts 4 through 10 each wait 5. After the tenth attempt the counter resets and this
        // close gets no further attempt, so a later close starts again at 1.
        if (reconnectAttempts < MaxReconnectAttempts)
        {
            reconnectAttempts++;

            TimeSpan delay = CalculateExponentialBackoff(reconnectAttempts);
            Log.Information($"Reconnection attempt {reconnectAttempts} in {delay.TotalSeconds} seconds...");

            // Connect runs on a thread pool thread after the delay and builds a new socket each
            // time, unless the transport was disposed while it waited.
            Task.Delay(delay).ContinueWith(_ => { if (!isDisposing) Connect(); });
        }
        else
        {
            reconnectAttempts = 0;
            Log.Information("Max reconnection attempts reached. Giving up.");
        }
    }
    
    /// <summary>
    /// Called with the count already incremented, so the smallest delay is 2^1 - 1 = 1 second.
    /// </summary>
    private TimeSpan CalculateExponentialBackoff(int attempt)
    {
        // Exponential backoff formula: (2 ^ attempt) - 1 seconds
        double exponentialDelay = Math.Pow(2, attempt) - 1;
        TimeSpan delay = TimeSpan.FromSeconds(exponentialDelay);

        // Ensure the delay doesn't exceed the maximum delay
        return delay < maxReconnectDelay ? delay : maxReconnectDelay;
    }
    
    /// <summary>
    /// Affects only later closes; a Connect that Reconnect has already scheduled still runs unless
    /// Dispose has been called.
    /// </summary>
    public void StopReconnect()
    {
        shouldReconnect = false;
    }

    public override void Dispose()
    {
        if (!isDisposing)
        {
            isDisposing = true;
            Log.Information("WebSocketJanusTransport Dispose Method has been called.");
            if (_socket!=null)
            {
                // Handlers are removed before Disconnect, so the close that Disconnect causes does
                // not start a reconnect.
                _socket.OnOpen -= OnOpenCallback;
                _socket.OnClose -= OnCloseCallback;
                _socket.OnMessage -= OnMessageCallback;
                _socket.Disconnect();
                _socket = null;
            }

            base.Dispose();
            reconnectAttempts = 0;
            shouldReconnect = false;
            GC.SuppressFinalize(this);
            
        }
        
    }
}
