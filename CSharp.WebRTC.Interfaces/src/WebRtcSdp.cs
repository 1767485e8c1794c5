/*
 * Event data for one SDP message, tagged by a numbered enum as offer or answer.
 */
using System;
using SIPSorceryMedia.Abstractions;

namespace CSharp.WebRTC.Interfaces
{
    public enum WebRTCMessageType
    {
        Offer = 1,
        Answer = 2
    }

    public class WebRtcSdp : EventArgs
    {
        public string Content { get; set; }
        public WebRTCMessageType MessageType { get; set; }
    }
}
