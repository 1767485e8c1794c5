/*
 * Wraps one CallReceiveStatus value, and IncomingCallMessage carries this object.
 */
namespace Comm.Net.Models
{
    public class IncomingCallStatus
    {
        public CallReceiveStatus CallStatus { get; set; }
    }
}
