// Stand-in for the NetCoreServer package (not served): one accepted TCP connection; each read is handed to
// OnReceived as it comes, and the end of the stream or an error ends the session.
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace NetCoreServer
{
    /// <summary>
    /// Only receiving is here, whereas the TcpSession of NetCoreServer also has Send and SendAsync.
    /// </summary>
    public class TcpSession : IDisposable
    {
        private Socket _socket;

        public TcpSession(TcpServer server)
        {
            Server = server;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public TcpServer Server { get; }

        internal void Connect(Socket socket)
        {
            _socket = socket;
            OnConnected();
            _ = ReceiveLoop(socket);
        }

        /// <summary>Closes the connection; OnDisconnected runs once.</summary>
        public bool Disconnect()
        {
            Socket socket = Interlocked.Exchange(ref _socket, null);
            if (socket == null) return false;
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            socket.Close();
            Server.Unregister(this);
            OnDisconnected();
            return true;
        }

        protected virtual void OnConnected()
        {
        }

        protected virtual void OnDisconnected()
        {
        }

        protected virtual void OnReceived(byte[] buffer, long offset, long size)
        {
        }

        protected virtual void OnError(SocketError error)
        {
        }

        private async Task ReceiveLoop(Socket socket)
        {
            var buffer = new byte[8192];
            while (_socket == socket)
            {
                int read;
                try
                {
                    read = await socket.ReceiveAsync(buffer, SocketFlags.None);
                }
                catch (SocketException ex)
                {
                    if (_socket == socket) OnError(ex.SocketErrorCode);
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                if (read == 0) break;
                OnReceived(buffer, 0, read);
            }
            Disconnect();
        }

        public void Dispose()
        {
            Disconnect();
            GC.SuppressFinalize(this);
        }
    }
}
