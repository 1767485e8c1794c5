/*
 * Carries an IncomingCallUserInfo through the CommunityToolkit.Mvvm messenger, exposed as this
 * message's Value.
 */
using Comm.Net.Models;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Comm.Net.Messages;

public class IncomingCallUsersMessage : ValueChangedMessage<IncomingCallUserInfo>
{
    public IncomingCallUsersMessage(IncomingCallUserInfo value) : base(value)
    {
    }
}
