/*
 * Each callback passes straight to the tracker and returns its task, with the same arguments and
 * token, so ordering, errors and persistence are all decided by the tracker.
 */
using WelveLia.TaskMining.Engine.Running;

namespace WelveLia.TaskMining.Orchestration;

// Мост между прогрессом C#-движка (IRunProgress) и RunStageTracker: фиксирует
// вход/выход в стадии и строки лога обучения.
public sealed class EngineRunProgress : IRunProgress
{
    /// <summary>
    /// Created by the caller; this class neither creates nor disposes it.
    /// </summary>
    private readonly RunStageTracker _tracker;

    public EngineRunProgress(RunStageTracker tracker)
    {
        _tracker = tracker;
    }

    public Task StageStartedAsync(string stage, CancellationToken cancellationToken)
        => _tracker.BeginStageAsync(stage, cancellationToken);

    public Task StageFinishedAsync(string stage, CancellationToken cancellationToken)
        => _tracker.EndStageAsync(stage, cancellationToken);

    public Task LogAsync(string line, CancellationToken cancellationToken)
        => _tracker.AppendLogAsync(line, cancellationToken);
}
