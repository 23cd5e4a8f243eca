/*
 * Writes a run's stage starts, stage completions, free-form progress lines and final status to the
 * injected logger, each as an information entry tagged with the run id given at construction.
 * Every method logs synchronously and returns an already completed task, so awaiting it does no
 * further work.
 */
using Microsoft.Extensions.Logging;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// Tracks the stages of a run; stage changes and progress lines go to the injected logger.
/// </summary>
public sealed class RunStageTracker
{
    private readonly int _runId;
    private readonly ILogger _logger;

    public RunStageTracker(int runId, ILogger logger)
    {
        _runId = runId;
        _logger = logger;
    }

    public Task BeginStageAsync(string name, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Run {RunId}: stage {Stage} started", _runId, name);
        return Task.CompletedTask;
    }

    public Task EndStageAsync(string name, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Run {RunId}: stage {Stage} completed", _runId, name);
        return Task.CompletedTask;
    }

    public Task AppendLogAsync(string line, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Run {RunId}: {ProcessingMessage}", _runId, line);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The status is logged as passed in; the tracker keeps no stage state, so it enforces no order
    /// of calls.
    /// </summary>
    public Task FinalizeAsync(CancellationToken cancellationToken, RunStatus status)
    {
        _logger.LogInformation("Run {RunId}: finished with status {RunStatus}", _runId, status);
        return Task.CompletedTask;
    }
}
