/*
 * A mutable request carrying a GUID identifier, secret key, device id, user identifier and SID.
 */
namespace WelveLia.Application.DTOs.TaskRecorder;

public class TaskRecorderAuthRequestModel
{
    public Guid GuidIdentifier {get;set;}
    public string SecretKey { get; set; }
    public string DeviceId { get; set; }
    public string UserIdentifier { get; set; }
    public string UserSid { get; set; }
}
