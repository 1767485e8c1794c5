/*
 * Error part of a reply: a numeric code and its reason text.
 */
namespace Sharp.Janus.Client.ResponseRequest;

public class JanusBaseError
{
    public long code { get; set; }
    public string reason { get; set; }
}
