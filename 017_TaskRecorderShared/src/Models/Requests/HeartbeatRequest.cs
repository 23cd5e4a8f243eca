/*
 * Heartbeat payload naming a recorder by GUID, with its version and time zone id.
 */
namespace TaskRecorder.Shared.Models.Requests
{
    public class HeartbeatRequest
    {
        public Guid RecorderGuid { get; set; }

        public string RecorderVersion { get; set; }

        public string TimeZoneId { get; set; }
    }
}
