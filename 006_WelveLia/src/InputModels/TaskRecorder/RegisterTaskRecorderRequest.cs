/*
 * Describes a recorder at registration by machine, device, user identifier and SID, along with its
 * time zone id.
 */
namespace WelveLia.InputModels.TaskRecorder;

public class RegisterTaskRecorderRequest
{
    public string TimeZoneId { get; set; }

    public string MachineName { get; set; }

    public string DeviceId { get; set; }

    public string UserIdentifier { get; set; }

    public string UserSid { get; set; }
}
