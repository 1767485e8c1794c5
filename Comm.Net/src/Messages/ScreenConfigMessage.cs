/*
 * Carries a ScreenShareInfo, with its name, share type and monitor, through the
 * CommunityToolkit.Mvvm messenger as this message's Value.
 */
using Comm.Net.Configuration;
using Comm.Net.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Comm.Net.Messages
{
    public class ScreenConfigMessage : ValueChangedMessage<ScreenShareInfo>
    {
        public ScreenConfigMessage(ScreenShareInfo config) : base(config)
        {

        }
    }
}
