/*
 * Event data for one ICE candidate: its text and media-line identification.
 */
using System;

namespace CSharp.WebRTC.Interfaces
{
    public class WebRtcIce : EventArgs
    {
        public string Content { get; set; }
        public string sdpMid { get; set; }
        public int sdpMLineIndex { get; set; }
    }
}
