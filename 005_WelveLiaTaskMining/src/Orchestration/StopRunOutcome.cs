namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// Result of a request to stop the active Task Mining run.
/// </summary>
public enum StopRunOutcome
{
    /// <summary>There was no active run to stop.</summary>
    NoActiveRun,

    /// <summary>A stop was requested for the active run.</summary>
    StopRequested,

    /// <summary>A stale run was closed.</summary>
    StaleRunClosed,
}
