// Stand-in for the WebSocket factory PhoenixSharp's Socket is built with (Sharp.Janus.Client names it
// WebsocketSharpFactory), over System.Net.WebSockets.ClientWebSocket instead of websocket-sharp.
// It requests the janus-protocol subprotocol: Janus refuses a WebSocket without it.
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Phoenix
{
    public interface IWebsocket
    {
        void Connect();
        void Send(string data);
        void Close(ushort? code = null, string reason = null);
    }

    public interface IWebsocketFactory
    {
        IWebsocket Build(WebsocketConfiguration config);
    }

    public struct WebsocketConfiguration
    {
        public Uri uri;
        public Action<IWebsocket> onOpenCallback;
        public Action<IWebsocket, ushort, string> onCloseCallback;
        public Action<IWebsocket, string> onMessageCallback;
    }

    public sealed class WebsocketSharpFactory : IWebsocketFactory
    {
        public IWebsocket Build(WebsocketConfiguration config) => new ClientWebsocket(config);
    }

    internal sealed class ClientWebsocket : IWebsocket
    {
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
        private readonly WebsocketConfiguration _config;
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        private readonly object _sendLock = new object();
        private int _closed;

        public ClientWebsocket(WebsocketConfiguration config)
        {
            _config = config;
            _ws.Options.AddSubProtocol("janus-protocol");
        }

        /// <summary>Opens the socket (throws when it cannot), raises open, then reads on a
        /// background task.</summary>
        public void Connect()
        {
            using (var cts = new CancellationTokenSource(ConnectTimeout))
                _ws.ConnectAsync(_config.uri, cts.Token).GetAwaiter().GetResult();
            _config.onOpenCallback?.Invoke(this);
            Task.Run(ReceiveLoop);
        }

        public void Send(string data)
        {
            // ClientWebSocket allows one send at a time; keepalives come from a timer thread.
            lock (_sendLock)
                _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(data)), WebSocketMessageType.Text, true,
                    CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Close(ushort? code = null, string reason = null)
        {
            try
            {
                if (_ws.State == WebSocketState.Open)
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    _ws.CloseOutputAsync((WebSocketCloseStatus)(code ?? 1000), reason, cts.Token).GetAwaiter().GetResult();
                }
            }
            catch (Exception)
            {
                _ws.Abort();
            }
            // The close callback runs as soon as the close frame is sent, without waiting for the
            // server's reply; websocket-sharp raises it only after the closing handshake.
            RaiseClose((ushort)(code ?? 1000), reason ?? "closed");
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[16 * 1024];
            var message = new System.IO.MemoryStream();
            try
            {
                while (_ws.State == WebSocketState.Open)
                {
                    var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        RaiseClose((ushort)(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure), result.CloseStatusDescription);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var text = result.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(message.ToArray()) : null;
                    message.SetLength(0);
                    if (text == null) continue;
                    // A throwing handler must not end the connection (websocket-sharp goes on too).
                    try { _config.onMessageCallback?.Invoke(this, text); }
                    catch (Exception e) { Console.Error.WriteLine("Phoenix OnMessage handler: " + e); }
                }
            }
            catch (Exception e)
            {
                RaiseClose((ushort)WebSocketCloseStatus.EndpointUnavailable, e.Message);
                return;
            }
            RaiseClose((ushort)WebSocketCloseStatus.NormalClosure, "closed");
        }

        private void RaiseClose(ushort code, string reason)
        {
            if (Interlocked.Exchange(ref _closed, 1) == 0)
                _config.onCloseCallback?.Invoke(this, code, reason);
        }
    }
}
