/*
 * Event data reporting whether audio media has been received.
 */
using System;

namespace CSharp.WebRTC.Interfaces
{
    public class AudioMediaReceivedEventArgs : EventArgs
    {
        public bool IsMediaReceived { get; set; }
    }
}
