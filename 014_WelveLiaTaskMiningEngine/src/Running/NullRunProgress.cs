/*
 * Implements the progress interface with methods that return completed tasks, so a training run
 * can proceed without anything listening.
 */
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.TaskMining.Engine.Running;

/// <summary>A progress sink that discards every notification.</summary>
public sealed class NullRunProgress : IRunProgress
{
    /// <summary>
    /// The private constructor leaves the shared Instance as the only object of this type.
    /// </summary>
    private NullRunProgress()
    {
    }

    public static NullRunProgress Instance { get; } = new();

    public Task StageStartedAsync(string stage, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task StageFinishedAsync(string stage, CancellationToken cancellationToken)
        => Task.CompletedTask;

    public Task LogAsync(string line, CancellationToken cancellationToken)
        => Task.CompletedTask;
}
