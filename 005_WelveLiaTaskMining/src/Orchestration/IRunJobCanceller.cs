namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// Cancels active Task Mining run-executor jobs when the caller cannot use a
/// shared cancellation token.
/// </summary>
public interface IRunJobCanceller
{
    /// <summary>
    /// Returns <see langword="true"/> when at least one in-flight run-executor job
    /// was cancelled.
    /// </summary>
    bool CancelRunJobs();
}
