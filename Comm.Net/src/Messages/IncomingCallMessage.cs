/*
 * Carries an IncomingCallStatus through the CommunityToolkit.Mvvm messenger as this message's
 * Value.
 */
using Comm.Net.Models;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Comm.Net.Messages;

public class IncomingCallMessage : ValueChangedMessage<IncomingCallStatus>
{
    public IncomingCallMessage(IncomingCallStatus status) : base(status)
    {

    }
}
