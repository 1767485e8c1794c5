/*
 * Pairs a PwaMessageCode request type with a CallArgument payload.
 */
namespace Comm.Net.Models
{
    public class PwaRequest
    {
        public PwaMessageCode requestType { get; set; }
        public CallArgument payload { get; set; }
    }
}
