using WelveLia.Domain.Common.Attributes;


namespace WelveLia.Domain.TaskRecorder.Entities;

/// <summary>
/// Class for TaskRecorderCache table
/// </summary>
[GlobalEntity]
public class TaskRecorderCacheEntry
{
    /// <summary>
    /// The Guid of the TaskRecorder
    /// </summary>
    public Guid GuidIdentifier { get; set; }

    /// <summary>
    /// Last time when TaskRecorder have been active
    /// </summary>
    public DateTime LastSeen { get; set; }

    /// <summary>
    /// TaskRecorder app version
    /// </summary>
    public string? RecorderVersion { get; set; }

    /// <summary>
    /// TaskRecorder time zone
    /// </summary>
    public string? RecorderTimeZone { get; set; }
}
