/*
 * Carries one text message from a session to event subscribers.
 */
using System;

namespace Comm.Net.CommNetCoreServer
{
    public class CommNetEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
