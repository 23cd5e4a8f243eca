/*
 * Payload that sets a recorder's time zone id, keyed by its GUID.
 */
namespace TaskRecorder.Shared.Models.Requests;

public class SetMetaInfoRequest
{
    public Guid RecorderGuid { get; set; }

    public string TimeZoneId { get; set; }
}
