// Stand-in for the NetCoreServer package (not served): a TCP server over System.Net.Sockets that accepts
// connections on a background loop and hands each one to a session made by CreateSession.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace NetCoreServer
{
    public class TcpServer : IDisposable
    {
        private readonly IPEndPoint _endpoint;
        private readonly ConcurrentDictionary<Guid, TcpSession> _sessions = new ConcurrentDictionary<Guid, TcpSession>();
        private Socket _listener;

        public TcpServer(IPAddress address, int port)
        {
            _endpoint = new IPEndPoint(address, port);
        }

        public bool IsStarted => _listener != null;

        /// <summary>Binds and listens; false when already started. A bind failure throws SocketException.</summary>
        public bool Start()
        {
            if (IsStarted) return false;
            var listener = new Socket(_endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            // This stub always sets ReuseAddress, whereas NetCoreServer sets it only when
            // OptionReuseAddress is true, and that option is off by default.
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Bind(_endpoint);
            listener.Listen(100);
            _listener = listener;
            _ = AcceptLoop(listener);
            return true;
        }

        /// <summary>Stops listening and disconnects every session; false when not started.</summary>
        public bool Stop()
        {
            Socket listener = Interlocked.Exchange(ref _listener, null);
            if (listener == null) return false;
            listener.Close();
            foreach (TcpSession session in _sessions.Values) session.Disconnect();
            return true;
        }

        protected virtual TcpSession CreateSession() => new TcpSession(this);

        protected virtual void OnError(SocketError error)
        {
        }

        internal void Unregister(TcpSession session) => _sessions.TryRemove(session.Id, out _);

        private async Task AcceptLoop(Socket listener)
        {
            while (_listener == listener)
            {
                Socket socket;
                try
                {
                    socket = await listener.AcceptAsync();
                }
                catch (SocketException ex)
                {
                    if (_listener != listener) return;
                    OnError(ex.SocketErrorCode);
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                TcpSession session = CreateSession();
                _sessions[session.Id] = session;
                session.Connect(socket);
            }
        }

        public void Dispose()
        {
            Stop();
            GC.SuppressFinalize(this);
        }
    }
}
