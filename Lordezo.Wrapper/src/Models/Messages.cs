using System.Collections.Generic;

namespace Lordezo.Wrapper.Models
{
    /// <summary>
    /// Kind of call message; Outbox has the value of an outgoing call direction (2).
    /// </summary>
    public enum CallIncomingType
    {
        Start = 1,
        Outbox = 2,
    }

    public enum ContentType
    {
        Call,
    }

    public enum ConversationType
    {
        Chat,
    }

    public enum UserType
    {
        Comm,
    }

    /// <summary>
    /// Body of initiate-call (sent camelCase): the room and one message per receiver.
    /// </summary>
    public class CallMessageRequest
    {
        public string RoomId { get; set; }
        public List<MessageBin> Receivers { get; set; }
    }

    public class MessageBin
    {
        public string To { get; set; }
        public MessageData Payload { get; set; }
    }

    public class MessageData
    {
        public string From { get; set; }
        public ContentType ContentType { get; set; }
        public ConversationType Type { get; set; }
        public string MessageId { get; set; }
        public string ContentJson { get; set; }
        public string GroupId { get; set; }
        public long CreateAt { get; set; }
        public long ModifyAt { get; set; }
        public string ConversationRefId { get; set; }
        public long OrderId { get; set; }
        public string SenderAvatar { get; set; }
        public string SenderName { get; set; }
    }

    /// <summary>
    /// The call content carried as JSON in MessageData.ContentJson.
    /// </summary>
    public class MessagePayload
    {
        public string RoomId { get; set; }
        public string GroupId { get; set; }
        public List<Plugin> Plugins { get; set; }
        public string Status { get; set; }
        public CallIncomingType CallType { get; set; }
        public string MessageId { get; set; }
        public bool HasVideo { get; set; }
        public List<Participant> Participants { get; set; }

        public class Participant
        {
            public string UserId { get; set; }
            public UserType UserType { get; set; }
        }
    }
}
