namespace WelveLia.TaskMining.Engine.Running;

/// <summary>
/// Where the engine reports its passes and log lines while it runs.
/// </summary>
public interface IRunProgress
{
    /// <summary>
    /// Called when a pass starts.
    /// </summary>
    Task StageStartedAsync(string stage, CancellationToken cancellationToken);

    /// <summary>
    /// Called when a pass finishes.
    /// </summary>
    Task StageFinishedAsync(string stage, CancellationToken cancellationToken);

    /// <summary>
    /// Reports one line of log output.
    /// </summary>
    Task LogAsync(string line, CancellationToken cancellationToken);
}
