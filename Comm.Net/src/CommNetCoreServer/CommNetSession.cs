/*
 * Logs connects, disconnects and socket errors with the session Id, and decodes each received byte
 * chunk as UTF-8 text raised through RECEIVED_MESSAGE, which CommNetServer subscribes to when it
 * creates the session and relays.
 */
using System;
using System.Net.Sockets;
using System.Text;
using Alpha.Logging;
using NetCoreServer;

namespace Comm.Net.CommNetCoreServer
{
    public class CommNetSession : TcpSession
    {
        public event EventHandler<CommNetEventArgs> RECEIVED_MESSAGE;

        public CommNetSession(TcpServer server) : base(server)
        {
        }

        protected override void OnConnected()
        {
            Log.Information($"Client TCP session with Id {Id} connected!", nameof(OnConnected));
        }

        protected override void OnDisconnected()
        {
            Log.Information($"Client TCP session with Id {Id} disconnected!", nameof(OnDisconnected));
        }

        protected override void OnReceived(byte[] buffer, long offset, long size)
        {
            // Each receive call is decoded and raised separately, so one sent message may arrive
            // in several events, or several messages in one event.
            var message = Encoding.UTF8.GetString(buffer, (int) offset, (int) size);
            // The session is the sender here; without subscribers the decoded text is dropped.
            RECEIVED_MESSAGE?.Invoke(this, new CommNetEventArgs {Message = message});
        }

        protected override void OnError(SocketError error)
        {
            // Only logged; the session itself takes no further action on errors.
            Log.Information($"Client TCP session caught an error with code {error}", nameof(OnError));
        }
    }
}
