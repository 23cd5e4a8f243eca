/*
 * Status sent by one recorder: its GUID, its version string and its time zone id.
 */
namespace WelveLia.InputModels.TaskRecorder;

using System;

public class TaskRecorderHeartbeatRequest
{
    public Guid RecorderGuid { get; set; }

    public string RecorderVersion { get; set; }

    public string TimeZoneId { get; set; }
}
