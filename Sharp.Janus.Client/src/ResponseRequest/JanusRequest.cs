/*
 * Request shapes sent to the server, in one hierarchy. The base class carries the message type,
 * token, apisecret and transaction. JanusRequestWithSession adds session_id, and the attach and
 * detach requests add a plugin name or a handle_id. Each static factory fills only janus and
 * transaction, so callers set session_id, plugin or handle_id on the returned object before
 * serializing, as JanusSession.Attach does.
 */
using Newtonsoft.Json;

namespace Sharp.Janus.Client.ResponseRequest
{
    public class JanusBaseRequest 
    {
        public string janus { get; set; }
        public string token { get; set; }
        
        public string apisecret { get; set; }
        
        public string transaction { get; set; }

        /// <summary>
        /// The transaction is stored exactly as passed; JanusSession recognizes replies by
        /// comparing it with the reply's transaction field.
        /// </summary>
        public static JanusBaseRequest GetRequestObject(string janus, string transaction, string? apiSecret = null,
            string? token = null)
        {
            var req = new JanusBaseRequest
            {
                
                janus = janus,
                transaction = transaction,
            };
            
            return req;
        }

       
    }

    public class JanusAttachRequest : JanusRequestWithSession
    {
        public string plugin { get; set; }

        public static JanusAttachRequest GetAttachRequestObject(string janus, string transaction, string? apiSecret = null,
            string? token = null)
        {
         
            var req= new JanusAttachRequest()
            {
                
                janus = janus,
                transaction = transaction,

            };
            
            return req;
        }
    }

    public class JanusRequestWithSession : JanusBaseRequest
    {
        /// <summary>
        /// Set after construction; it reads 0 if left unset.
        /// </summary>
        public long session_id { get; set; }

        public static JanusRequestWithSession GetRequestObjectWithSession(string janus, string transaction, string? apiSecret = null,
            string? token = null)
        {
         
            var req= new JanusRequestWithSession()
            {
                janus = janus,
                transaction = transaction,
            };
            
            return req;
        }
        
    }

    public class JanusDetachRequest : JanusRequestWithSession
    {
        public long handle_id { get; set; }

        public static JanusDetachRequest GetDetachRequestObject(string janus, string transaction, string? apiSecret = null,
            string? token = null)
        {
            var req = new JanusDetachRequest()
            {
                janus = janus,
                transaction = transaction,
            };
            return req;
        }
    }
}
