/*
 * Carries a DeviceConfig through the CommunityToolkit.Mvvm messenger as this message's Value.
 */
using Comm.Net.Configuration;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Comm.Net.Messages;

public class DeviceConfigMessage : ValueChangedMessage<DeviceConfig>
{
    public DeviceConfigMessage(DeviceConfig config) : base(config)
    {

    }
}
