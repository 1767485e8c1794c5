/*
 * Abstract base for a message transport: subclasses implement Send and call the protected Fire
 * methods to raise connection, message-received and server-down events for subscribers. Each Fire
 * method reads the event into a local before the null-conditional invoke, so no handlers means no
 * call.
 */
using Sharp.Janus.Client.ResponseRequest;
using System;

namespace Sharp.Janus.Client.AbstractClasses
{
    public abstract class JanusTransport : IDisposable
    {
        /// <summary>
        /// Set only by the constructor and exposed read-only through Url; null is not rejected.
        /// </summary>
        private string _url;

        public string Url { get => _url; }

        public JanusTransport(string url)
        {
            _url = url;
        }

        public event EventHandler<JanusMsgRcvdEventArgs> MessageReveivedEvent;
        public event EventHandler<JanusError> Janus_Server_Down;
        public event EventHandler<EventArgs> WEB_SOCKET_CONNECTED;
        public abstract void Send(string data);

        protected virtual void FireWebSocketConnectedEvent()
        {
            var _event = WEB_SOCKET_CONNECTED;
            _event?.Invoke(this, new EventArgs());
        }

        protected virtual void FireMessageReceivedEvent(string response)
        {
            var args = new JanusMsgRcvdEventArgs();
            args.Response = response;
            EventHandler<JanusMsgRcvdEventArgs> handler = MessageReveivedEvent;
            handler?.Invoke(this, args);
        }

        /// <summary>
        /// Wraps the text in a JanusError, which Janus_Server_Down subscribers receive as the event
        /// argument.
        /// </summary>
        protected virtual void FireServerDownEvent(string errorMsg)
        {
            var err = new JanusError()
            {
                ErrorMessage = errorMsg
            };
            EventHandler<JanusError> handler = Janus_Server_Down;
            handler?.Invoke(this, err);
        }

        /// <summary>
        /// Does nothing in the base class; overrides may release their own resources.
        /// </summary>
        public virtual void Dispose()
        {

        }
    }
}
