/*
 * Defines the participant record and the event-argument types that carry participant lists,
 * video-control creation and removal, subscriber changes, peer-connection state, new publishers
 * and raw video frames between components. Many payloads name their target by a PluginId plus a
 * publisher or subscriber id; two of the types, the frame and publisher-to-subscribe ones, do not
 * derive from EventArgs.
 */
using System;
using System.Collections.Generic;
using SIPSorceryMedia.Abstractions;

namespace CSharp.WebRTC.Interfaces
{
    public class Participant
    {
        public long id { get; set; }
        public string display { get; set; }
        public bool publisher { get; set; }
        public bool talking { get; set; }
        public bool muted { get; set; }

        public bool IsSubscribed { get; set; }

        public long PluginId { get; set; }
    }

    public class UpdateParticipantListEventArgs : EventArgs
    {
        /// <summary>
        /// Carries participant ids only, not Participant records.
        /// </summary>
        public List<long> Participants { get; set; }
    }

    public class InitVideoControlEventArgs : EventArgs
    {
        public long PluginId { get; set; }
    }

    public class AddSubscriberEventArgs : EventArgs
    {
        public long PluginId { get; set; }
        public long SubscriberId { get; set; }
    }

    public class RemoveSubscriberEventArgs : EventArgs
    {
         public long PluginId { get; set; }
        public long SubscriberId { get; set; }
        public string Message { get; set; }
    }

    public class RemoveVideoControlEventArgs : EventArgs
    {
        public long PluginId { get; set; }
    }

    public class WebRTCUp : EventArgs
    {
        public long PlugId { get; set; }

        /// <summary>
        /// Carries both up and down states, so handlers must check IsUp rather than treat the event
        /// itself as success.
        /// </summary>
        public bool IsUp { get; set; }
    }

    public class NewPublisher : EventArgs
    {
        public long PublisherId { get; set; }
    }

    public class UpdateVideoFrameEventArgs
    {
        public long PluginId { get; set; }
        public long PublisherId { get; set; }
        public RawImage RawImage { get; set; }
        public bool IsLocal { get; set; }
    }

    public class NewPublisherToSubscribeEventArgs
    {
        public long PublkisherId { get; set; }
    }
}
