/*
 * Serializable pair that names one media stream: a publisher feed id and its mid.
 */
namespace Sharp.Janus.Client.Plugins
{
    public class JanusStream
    {
        public long feed { get; set; }
        public string mid { get; set; }
    }
}
