/*
 * Maps a device-type name, upper-cased first, to DeviceType, so "ios" becomes Ios, while null or
 * any other name gives Unknown.
 */
namespace Comm.Net.Models;

public class DeviceTypeHelper
{
    public static DeviceType GetDeviceType(string name)
    {
        switch (name?.ToUpper())
        {
            case "ANDROID": return DeviceType.Android;
            case "IOS": return DeviceType.Ios;
            case "WEB": return DeviceType.Web;
            case "DESKTOP": return DeviceType.Desktop;
            default: break;
        }

        return DeviceType.Unknown;
    }
}
