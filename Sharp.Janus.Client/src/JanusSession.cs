/*
 * Tracks one server session and the plugin handles attached to it over a shared transport. Create
 * sends a "create" request tagged with a fresh transaction id, and the reply, caught in the
 * transport's message event, sets SessionId and raises Session_Created. Attach sends an "attach"
 * request and parks the new plugin under its transaction until the success reply supplies a handle
 * id; the plugin then moves to Plugins and Plugin_Ready is raised. Other incoming messages go to
 * the plugin whose handle id equals the message's sender, and a timer sends keepalives once a
 * session id exists and while the server is not reported down.
 */
using System.Timers;
using Newtonsoft.Json;
using RestSharp;

using Sharp.Janus.Client.ResponseRequest;
using Sharp.Janus.Client.Utility;

using Alpha.Logging;
using Sharp.Janus.Client.AbstractClasses;
using Sharp.Janus.Client.Plugins;
using Sharp.Janus.Client.Transports;
using Timer = System.Timers.Timer;

namespace Sharp.Janus.Client;

public class JanusSession: IDisposable
    {
        
        private JanusTransport _transport;
        private JanusClient _context;
        private Timer _keepAliveTimer;

        /// <summary>
        /// Null until the create reply arrives; keepalives are skipped and Attach cannot build its
        /// request until it is set.
        /// </summary>
        public long? SessionId { get; set; }
        
        public event EventHandler<JanusBaseResponse> Plugin_Ready;
        public event EventHandler<JanusBaseResponse> Session_Created;
        /// <summary>
        /// Attached plugins keyed by their server handle id, which incoming messages carry in
        /// sender; Dispose sets it to null.
        /// </summary>
        public Dictionary<long, JanusPlugin> Plugins = new Dictionary<long, JanusPlugin>();
        /// <summary>
        /// Plugins whose attach request is still waiting for a reply, keyed by that request's
        /// transaction id; an entry is removed once its success reply is handled.
        /// </summary>
        private Dictionary<string, JanusPlugin> _plugins_by_transaction = new Dictionary<string, JanusPlugin>();
        /// <summary>
        /// Transaction id of the latest create request, used to pick its reply out of all traffic
        /// on the transport.
        /// </summary>
        private string _session_transaction = string.Empty;
        /// <summary>
        /// Starts true and becomes false only through the transport's server-down event; nothing
        /// here sets it back.
        /// </summary>
        public bool IsServerUp { get; set; }
        private bool isDisposing = false;

        public JanusSession(JanusTransport transport, JanusClient context)
        {
            _context = context;
            _transport = transport;
            // Subscribing in the constructor means the reply to Create, which CreateSession sends
            // right after construction, is already observed.
            _transport.MessageReveivedEvent += JanusSession_MessageReceivedEvent;
            _transport.Janus_Server_Down += _transport_Janus_Server_Down;
            IsServerUp = true;

        }
        

        public JanusSession Create()
        {
            // A new GUID on each call, so if Create runs again only the latest reply is taken as
            // this session's.
            _session_transaction = Guid.NewGuid().ToString();
            var request =
                JanusBaseRequest.GetRequestObject("create", _session_transaction, _context.ApiSecret, _context.Token);
            var payload = Utility.Utility.Stringify(request);
            // Over WebSocket the reply arrives later through the message event rather than as a
            // return value, so the result is ignored and SessionId stays null until then.
            GetServerResponse(payload, null, Method.Post);
            
            return this;
        }

        /// <summary>
        /// Only the runtime type of the argument matters: GetPlugin builds a fresh instance of that
        /// type, and that new instance is returned, not the one passed in. SessionId must already
        /// be set, because SessionId.Value throws InvalidOperationException while it is null. If
        /// the server is marked down, the new plugin is returned without a transaction or handle id
        /// and this session does not track it.
        /// </summary>
        public T Attach<T>(T plugin) where T : JanusPlugin
        {
            var newPlugin=GetPlugin(plugin);
            if (!IsServerUp) return newPlugin as T;
            
            var transaction = Guid.NewGuid().ToString();
            newPlugin.TransactionId = transaction;
            // Registered before the request is sent, so even a fast reply is matched by
            // IsPluginInTransactionList.
            _plugins_by_transaction[transaction] = newPlugin;
            var request = JanusAttachRequest.GetAttachRequestObject("attach", transaction, _context.ApiSecret,
                _context.Token);
            request.session_id = this.SessionId.Value;
            request.plugin = newPlugin.Plugin;
            var payload = JsonConvert.SerializeObject(request);
            GetServerResponse(payload, null, Method.Post);

            return newPlugin as T;
        }



        /// <summary>
        /// Chooses the path by the transport's runtime type. The REST path returns whatever the
        /// transport's Execute gives. Any other transport takes the WebSocket route, which returns
        /// null because replies arrive through the message event.
        /// </summary>
        public JanusBaseResponse GetServerResponse(string request,long? handledId,Method method = Method.Post)
        {
            if(_transport is RestJanusTransport)
            {
                //we need to use rest 
                return GetViaRest(handledId, method, request);
            }
            
            return GetViaWebSocket(request,handledId);
            
        }

        /// <summary>
        /// Only these five plugin types are supported; any other type throws.
        /// </summary>
        private JanusPlugin GetPlugin(JanusPlugin plugin)
        {
            if (plugin is JanusVideoCallPlugin)
            {
                return new JanusVideoCallPlugin(_context, _transport, this);
            }
            else if (plugin is JanusVideoRoomPlugin)
            {
                return new JanusVideoRoomPlugin(_context, _transport, this);
            }
            else if (plugin is JanusAudioBridgePlugin)
            {
                return new JanusAudioBridgePlugin(_context, _transport, this);
            }
            else if (plugin is JanusEchoTestPlugin)
            {
                return new JanusEchoTestPlugin(_context, _transport, this);
            }
            else if (plugin is JanusSIPPlugin)
            {
                return new JanusSIPPlugin(_context, _transport, this);
            }
            else
            {
                throw new Exception("This Plugin is not implemented");
            }
        }

        private JanusBaseResponse GetViaRest(long? handledId, Method method, string request = null)
        {
            RestJanusTransport rest=_transport as RestJanusTransport;
            return rest.Execute<JanusBaseResponse>(handledId, method,request);
        }

        private JanusBaseResponse GetViaWebSocket(string request, long? handledId)
        {
            WebSocketJanusTransport webSocket = _transport as WebSocketJanusTransport;
            webSocket.Send(request);
            return null;
        }

        /// <summary>
        /// Call after the session exists; ticks that come before the create reply are skipped by
        /// KeepAlive. With AutoReset true the timer fires every RefreshInterval until Dispose stops
        /// it. Elapsed runs on a thread-pool thread, so KeepAlive can run at the same time as
        /// message handling.
        /// </summary>
        public void StartKeepAlive()
        {
            _keepAliveTimer = new Timer(_context.RefreshInterval.TotalMilliseconds);
            _keepAliveTimer.Elapsed += KeepAlive;
            _keepAliveTimer.AutoReset = true;
            _keepAliveTimer.Enabled = true;
        }

        /// <summary>
        /// Returns at once while the server is marked down or before SessionId is known, so the
        /// timer can keep ticking without sending anything.
        /// </summary>
        private void KeepAlive(object source, ElapsedEventArgs e)
        {
            if(!IsServerUp)return;
            if (this.SessionId.HasValue)
            {
                var transaction = Guid.NewGuid().ToString();

                    if (_transport is RestJanusTransport)
                    {
                        var request =
                            JanusBaseRequest.GetRequestObject("keepalive", transaction, _context.ApiSecret,
                                _context.Token);
                        this.GetViaRest(null, Method.Post, Utility.Utility.Stringify(request));

                    }
                    else if (_transport is WebSocketJanusTransport)
                    {
                        // On WebSocket the request type with a session_id field is used, and that
                        // field is filled from SessionId before serialization.
                        var request =
                            JanusRequestWithSession.GetRequestObjectWithSession("keepalive", transaction,
                                _context.ApiSecret, _context.Token);
                        request.session_id = this.SessionId.Value;
                        var payload = JsonConvert.SerializeObject(request);
                        GetViaWebSocket(payload, null);
                    }
                

            }
        }

        private void _transport_Janus_Server_Down(object? sender, JanusError e)
        {
            IsServerUp = false;
        }

        /// <summary>
        /// Three cases, checked in order. A success reply whose transaction matches the create
        /// request sets the session id. A success reply for this session either completes a pending
        /// attach or goes to the plugin named by sender. Anything else (events, errors, other
        /// sessions' traffic) goes to the plugin named by sender if this session holds one.
        /// Example: an event with sender 123 reaches Plugins[123].OnEventMessageHandle as raw JSON;
        /// if there is no handle 123 here, it is dropped. Only the base shape is deserialized, and
        /// plugins parse the raw text themselves.
        /// </summary>
        private void JanusSession_MessageReceivedEvent(object sender, JanusMsgRcvdEventArgs e)
        {
            var janusResponse = JsonConvert.DeserializeObject<JanusBaseResponse>(e.Response);
            // Acks are not logged; every other message is.
            if(janusResponse.janus!=ResponseType.ACK)
                Log.Information($"\nMessage Received from Janus:\n{e.Response}");
            if (janusResponse.janus == ResponseType.SUCCESS &&
                janusResponse.transaction == _session_transaction)
            {
                SessionId = janusResponse.data.id;
                Log.Information($"\n{janusResponse.janus} -> SessionId: {SessionId}");
                FireSessionCreatedEvent(janusResponse);
            }
            else if (janusResponse.janus == ResponseType.SUCCESS && janusResponse.session_id == this.SessionId)
            {
                if (IsPluginInTransactionList(janusResponse.transaction))
                {
                    AddToPlugins(janusResponse.transaction, janusResponse.data.id);
                    FirePlugInReadyEvent(janusResponse);
                }
                else
                {
                    if(this.Plugins.ContainsKey(janusResponse.sender))
                        Plugins[janusResponse.sender].OnEventMessageHandle(e.Response);
                }

            }
            else
            {
                // Plugins is set to null by Dispose, so it is checked before the lookup.
                if (Plugins != null)
                    if (Plugins.ContainsKey(janusResponse.sender))
                        Plugins[janusResponse.sender].OnEventMessageHandle(e.Response);
            }
        }

        private void FireSessionCreatedEvent(JanusBaseResponse response)
        {
            var sc = Session_Created;
            if (sc != null)
            {
                sc(this, response);
            }
            
        }

        private void FirePlugInReadyEvent(JanusBaseResponse response)
        {
                var ir = Plugin_Ready;
                if (ir != null)
                {
                    ir(this, response);
                }
            
        }

        /// <summary>
        /// Precondition: the transaction is in the pending list, as checked by
        /// IsPluginInTransactionList; otherwise the indexer throws KeyNotFoundException. A handle
        /// id already present in Plugins is overwritten by the new plugin.
        /// </summary>
        private void AddToPlugins(string transaction, long handleId)
        {
            var plugin=_plugins_by_transaction[transaction];
            plugin.HandleId = handleId;
            Plugins[handleId] = plugin;
            _plugins_by_transaction.Remove(transaction);
            Log.Information($"\n{ResponseType.SUCCESS} -> HandleId: {handleId} of {plugin.Plugin}");
        }
        private bool IsPluginInTransactionList(string transaction)
        {
            return _plugins_by_transaction.ContainsKey(transaction);
        }

        /// <summary>
        /// Sends a detach for each attached plugin but leaves Plugins unchanged here.
        /// </summary>
        public void DetachAllPlugins()
        {
            if (Plugins != null)
            {
                foreach (var plugin in Plugins?.Values)
                {
                    plugin.SendDetachMessage();
                }
            }
        }

        /// <summary>
        /// The isDisposing guard makes a second call do nothing. Plugins are disposed and both
        /// lookup tables are cleared and set to null, so the session cannot be reused:
        /// DetachAllPlugins then does nothing, and Attach has no pending table to register in.
        /// </summary>
        public void Dispose()
        {
            if(!isDisposing)
            {
                isDisposing = true;
                Log.Information("JanusSession Dispose");
                // Stopped first so no new keepalive ticks start while the session is being torn
                // down.
                _keepAliveTimer?.Stop();
                _keepAliveTimer?.Dispose();
                // Unsubscribed so no message arrives while plugins are torn down. The transport is
                // shared by every session of the client and is left to its owner to dispose.
                _transport.MessageReveivedEvent -= JanusSession_MessageReceivedEvent;
                if (Plugins != null)
                {
                    foreach (var plugin in Plugins?.Values)
                    {
                        plugin?.Dispose();
                    }
                    Plugins?.Clear();
                    Plugins = null;
                }
                _plugins_by_transaction.Clear();
                _plugins_by_transaction = null;
                GC.SuppressFinalize(this);
            }
           
            
        }
    }
