namespace WelveLia.Domain.TaskMining.Enums;

/// <summary>
/// State of a background job, e.g. a series' universal-records markup.
/// </summary>
public enum JobStatusType
{
    Enqueued,
    IsRunning
}
