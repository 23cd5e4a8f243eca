/*
 * Authentication request payload. Only the GUID identifier is required. The secret key, device id,
 * user identifier and SID default to null, and each constructor argument starts a settable
 * property.
 */
namespace TaskRecorder.Shared.Models.ViewModels;

public class AuthRequestModel(
    string guidIdentifier, 
    string secretKey = null, 
    string deviceId = null, 
    string userIdentifier = null, 
    string userSid = null)
{
    public string GuidIdentifier { get; set; } = guidIdentifier;

    public string SecretKey { get; set; } = secretKey;

    public string DeviceId { get; set; } = deviceId;

    public string UserIdentifier { get; set; } = userIdentifier;

    public string UserSid { get; set; } = userSid;
}
