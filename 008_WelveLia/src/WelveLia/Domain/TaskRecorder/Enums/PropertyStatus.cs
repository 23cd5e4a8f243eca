namespace WelveLia.Domain.TaskRecorder.Enums;

/// <summary>
/// State of a log node's markup; 0 means no status was set.
/// </summary>
public enum PropertyStatus
{
    created = 1
}
