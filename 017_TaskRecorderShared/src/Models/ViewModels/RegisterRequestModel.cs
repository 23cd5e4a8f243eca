/*
 * Registration request payload. The machine name, time zone id and device id are required. The
 * user identifier and SID are optional and default to null. Constructor arguments start settable
 * properties.
 */
namespace TaskRecorder.Shared.Models.ViewModels;

public class RegisterRequestModel(
    string machineName, 
    string timeZoneId, 
    string deviceId,
    string userIdentifier = null, 
    string userSid = null)
{
    public string MachineName { get; set; } = machineName;
    
    public string TimeZoneId { get; set; } = timeZoneId;

    public string DeviceId { get; set; } = deviceId;

    public string UserIdentifier { get; set; } = userIdentifier;

    public string UserSid { get; set; } = userSid;
}
