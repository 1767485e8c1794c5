/*
 * Reply shapes received from the server. JanusBaseResponse adds the sending handle id, error and
 * data to the common janus, transaction and session_id fields. Fields missing from a reply keep
 * their defaults, so session_id and sender read 0. JanusMsgRcvdEventArgs carries the raw JSON so
 * each receiver can deserialize into its own type.
 */
namespace Sharp.Janus.Client.ResponseRequest
{
    #region Base Responses

    public class JanusBaseResp : JanusEventArgs
    {
        public string janus { get; set; }
        public string transaction { get; set; }
        public long session_id { get; set; }
        
    }

    public class JanusEventArgs : EventArgs
    {
        public string JanusMessage { get; set; }
    }
    public class JanusBaseResponse : JanusBaseResp
    {
        public long sender { get; set; }
        public JanusBaseError error { get; set; }
        public JanusBaseData data { get; set; }
    }

    public class JanusMsgRcvdEventArgs:EventArgs
    {
        public string Response { get; set; }
    }
    
    #endregion

}
