/*
 * Turns a reply's error into an exception whose Message reads, for code 400 and reason x,
 * "ErrorCode:400, ErrorMessage:x".
 */
using System;

namespace Sharp.Janus.Client.ResponseRequest;

public class JanusException : Exception
{
    private string _message = string.Empty;

    public JanusException(JanusBaseError error)
    {
        _message = $"ErrorCode:{error.code}, ErrorMessage:{error.reason}";
    }

    public override string Message
    {
        get => _message;
    }
}
