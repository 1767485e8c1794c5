/*
 * A TCP server that creates a session for each connection and relays each session's received
 * messages through its own event, with the server as sender.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Alpha.Logging;
using NetCoreServer;

namespace Comm.Net.CommNetCoreServer
{
    public class CommNetServer : TcpServer
    {
        public event EventHandler<CommNetEventArgs> RECEIVED_MESSAGE;

        public CommNetServer(IPAddress address, int port) : base(address, port)
        {
        }

        protected override TcpSession CreateSession()
        {
            var session = new CommNetSession(this);
            // Without this subscription, a session's messages would never reach the server's
            // subscribers.
            session.RECEIVED_MESSAGE += Session_RECEIVED_MESSAGE;
            return session;
        }

        void Session_RECEIVED_MESSAGE(object? sender, CommNetEventArgs e)
        {
            RECEIVED_MESSAGE?.Invoke(this, e);
        }

        protected override void OnError(SocketError error) =>
            Log.Information($"Chat TCP server caught an error with code {error}", nameof(OnError));
    }
}
