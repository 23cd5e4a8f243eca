using DeviceId;

namespace TaskRecorder.Shared.Helpers;

public static class DeviceHelper
{
    public static string GetDeviceId()
    {
        var deviceIdBuilder = new DeviceIdBuilder();

        // The id changes if the machine name, OS version, MAC address or user name changes.
        deviceIdBuilder
            .AddMachineName()
            .AddOsVersion()
            .AddMacAddress()
            .AddUserName();
        
        return deviceIdBuilder.ToString();
    }
}
