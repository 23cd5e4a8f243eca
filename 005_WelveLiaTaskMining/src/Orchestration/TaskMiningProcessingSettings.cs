namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// Configuration for a task-mining processing run.
/// </summary>
public sealed class TaskMiningProcessingSettings
{
    /// <summary>
    /// Upper bound on the unique training sequences the light refit learns from;
    /// <see langword="null"/> keeps the whole deduplicated corpus.
    /// </summary>
    public int? MaxTrainUnique { get; set; }

    /// <summary>
    /// Per-department cap on the retained distinct variants; <see langword="null"/> (this default)
    /// keeps the whole corpus.
    /// </summary>
    public int? PerDepartmentQuota { get; set; } = null;

    /// <summary>
    /// How many corpus sequences the light refit trains on, as a fixed random sample of the corpus.
    /// <see langword="null"/> (this default) trains on the whole corpus.
    /// </summary>
    public int? MaxTrainSequences { get; set; } = null;

    /// <summary>
    /// Cold-start routing thresholds: they decide whether a scope with no approved segmentation
    /// model yet trains the full model instead of the light refit.
    /// </summary>
    public long ColdStartMinEvents { get; set; } = 250_000;

    /// <inheritdoc cref="ColdStartMinEvents"/>
    public int ColdStartMinActiveRecorders { get; set; } = 5;

    /// <inheritdoc cref="ColdStartMinEvents"/>
    public long ColdStartMinEventsPerRecorder { get; set; } = 50_000;

    /// <summary>
    /// Incremental automatic apply catch-up day cap.
    /// </summary>
    public int ApplyCatchUpMaxDays { get; set; } = 400;

    /// <summary>
    /// Incremental automatic apply per-run wall-clock budget in minutes.
    /// </summary>
    public int ApplyCatchUpBudgetMinutes { get; set; } = 360;

    /// <summary>
    /// Output-directory base (null = disabled). When set, a per-run subdirectory
    /// <c>&lt;DebugDirectory&gt;/run_&lt;runId&gt;/</c> is used for the run's debug dumps.
    /// </summary>
    public string? DebugDirectory { get; set; }

    /// <summary>The per-run dump subdirectory for <paramref name="runId"/>, or null when dumping is disabled.</summary>
    public string? RunDebugDirectory(int runId) =>
        string.IsNullOrWhiteSpace(DebugDirectory)
            ? null
            : Path.Combine(DebugDirectory, $"run_{runId}");
}
