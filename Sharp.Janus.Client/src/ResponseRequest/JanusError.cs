/*
 * Event args for the transport's server-down event, carrying the reported message.
 */
using System;

namespace Sharp.Janus.Client.ResponseRequest;

public class JanusError : EventArgs
{
    public string ErrorMessage { get; set; }
}
