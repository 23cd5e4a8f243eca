namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// Runs the task-mining pipeline from ClickHouse event data.
/// </summary>
public interface ITaskMiningOrchestrationService
{
    /// <summary>
    /// Scheduled run: resolves the run parameters and then executes the pipeline.
    /// </summary>
    Task RunScheduledAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Executes the pipeline with an explicit, fully-resolved params bag (JSON).
    /// </summary>
    Task RunWithParamsAsync(string? effectiveParamsJson, CancellationToken cancellationToken);

    /// <summary>
    /// Demand trigger: immediately runs the discovery part of the pipeline.
    /// </summary>
    Task RunTrainNowAsync(CancellationToken cancellationToken);
}
