namespace WelveLia.TaskMining.Engine.Running;

/// <summary>
/// Test/caller seams into the training loop. A direct-library caller (or a test) supplies them per call.
///
/// <para>
/// Both are one-line hooks rather than interfaces and are bundled into one settings snapshot rather than two
/// loose parameters because the runner threads them through every training stage.
/// </para>
/// </summary>
/// <param name="Delay">What the loop waits on. <see cref="None"/> uses <c>Task.Delay</c>.</param>
/// <param name="StageOutput">Called with the stage name and its computed output. <c>null</c> discards it.</param>
internal sealed record TrainingHooks(
    Func<TimeSpan, CancellationToken, Task>? Delay,
    Action<string, object>? StageOutput = null)
{
    /// <summary>The production default: waits with <c>Task.Delay</c> and discards stage output.</summary>
    public static TrainingHooks None { get; } = new(Delay: Task.Delay);
}
