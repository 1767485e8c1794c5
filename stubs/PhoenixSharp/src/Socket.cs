// Stand-in for PhoenixSharp's Socket (namespace Phoenix), which is not served: only what Sharp.Janus.Client's
// WebSocketJanusTransport calls. Connect opens the WebSocket through the factory and returns with it
// open (OnOpen has run); every text message then raises OnMessage, in order, and the end of the
// connection raises OnClose once. No Phoenix channels or heartbeats: Janus speaks neither.
using System;
using System.Collections.Generic;

namespace Phoenix
{
    public sealed class Socket
    {
        public sealed class Options
        {
            public TimeSpan? channelRejoinInterval;
        }

        public Action OnOpen;
        public Action<ushort, string> OnClose;
        public Action<string> OnMessage;

        private readonly IWebsocketFactory _factory;

        public IWebsocket websocket { get; private set; }

        public Socket(IWebsocketFactory factory, Options options = null)
        {
            // Options only tune Phoenix channels, which Janus has none of.
            _factory = factory;
        }

        public void Connect(string url, Dictionary<string, string> parameters = null)
        {
            Disconnect();
            var ws = _factory.Build(new WebsocketConfiguration
            {
                uri = new Uri(url),
                onOpenCallback = _ => OnOpen?.Invoke(),
                onCloseCallback = (_, code, reason) => OnClose?.Invoke(code, reason),
                onMessageCallback = (_, message) => OnMessage?.Invoke(message),
            });
            ws.Connect();
            websocket = ws;
        }

        public void Disconnect(ushort? code = null, string reason = null)
        {
            var ws = websocket;
            websocket = null;
            ws?.Close(code, reason);
        }
    }
}
