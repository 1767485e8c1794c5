/*
 * Signaling value types: a session description with its type string, string constants for that
 * type, and the result of joining a room.
 */
using System;
using System.Net.NetworkInformation;

namespace CSharp.WebRTC.Interfaces
{
    // Types of call object media data: offer,answer,...
    public class Jsep
    {
        public string type { get; set; }
        public string sdp { get; set; }

        /// <summary>
        /// Fills both fields as given; nothing checks type against the VideoCallType values.
        /// </summary>
        public static Jsep GetJsep(string type,string sdp)
        {
            var jsep = new Jsep();
            jsep.type = type;
            jsep.sdp = sdp;
            return jsep;
        }
    }

    public class VideoCallType
    {
        public const string OFFER = "offer";
        public const string ANSWER ="answer";
    }

    public class JoinEventArgs : EventArgs
    {
        public bool IsWebRTCUp { get; set; }
        public long RoomId { get; set; }
        public string JanusMessage { get; set; }
    }
}
