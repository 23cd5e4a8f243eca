namespace WelveLia.TaskMining.Models;

/// <summary>
/// Lifecycle outcome of a Task Mining pipeline run row.
/// </summary>
public enum RunStatus
{
    /// <summary>Row created; stages not started.</summary>
    Queued = 0,

    /// <summary>At least one stage is running.</summary>
    Running = 1,

    /// <summary>Pipeline finished successfully.</summary>
    Completed = 2,

    /// <summary>Pipeline failed.</summary>
    Failed = 3,

    /// <summary>Stop was requested before completion.</summary>
    Cancelled = 4,
}
