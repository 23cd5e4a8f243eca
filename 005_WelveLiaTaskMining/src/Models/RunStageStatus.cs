namespace WelveLia.TaskMining.Models;

/// <summary>
/// String constants for per-stage run parity statuses.
/// </summary>
public static class RunStageStatus
{
    /// <summary>Stage is executing.</summary>
    public const string Running = "running";

    /// <summary>Stage finished successfully.</summary>
    public const string Completed = "completed";

    /// <summary>Stage failed.</summary>
    public const string Failed = "failed";

    /// <summary>Stage was cancelled.</summary>
    public const string Cancelled = "cancelled";
}
