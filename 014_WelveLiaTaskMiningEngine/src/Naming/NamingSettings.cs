namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>The naming stages' knobs: batch sizes, concurrency, attempts and the prompt overrides by stage name.</summary>
public sealed record NamingSettings
{
    /// <summary>Prompt bodies by stage (<c>name_clusters</c>, <c>name_patterns_draft</c>, <c>name_episode_processes</c>) that replace the built-in ones.</summary>
    public IReadOnlyDictionary<string, string> PromptOverrides { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Requests per prompt before the batch counts as failed.</summary>
    public int MaxAttempts { get; init; } = 3;

    public int SamplesPerCluster { get; init; } = 8;
    public int ClusterBatchSize { get; init; } = 20;
    public int ClusterConcurrency { get; init; } = 4;
    public int ClusterTakenNamesCap { get; init; } = 100;
    public int OperationBatchSize { get; init; } = 10;
    public int OperationConcurrency { get; init; } = 4;
    public int OperationTakenNamesCap { get; init; } = 100;
    public int ProcessBatchSize { get; init; } = 20;
    public int ProcessTakenNamesCap { get; init; } = 100;

    /// <summary>The process prompt: the <c>name_episode_processes</c> override, else the built-in one.</summary>
    public string ProcessesTemplate() =>
        NamingPrompts.Resolve(PromptOverrides, "name_episode_processes", NamingPrompts.ProcessesDefault);

    /// <summary>Every count must be at least 1: a batch size of 0 would never advance a batch loop.</summary>
    public void Validate()
    {
        foreach (var (name, value) in new (string, int)[]
        {
            ("naming.max_attempts", MaxAttempts), ("name_clusters.samples_per_cluster", SamplesPerCluster),
            ("name_clusters.batch_size", ClusterBatchSize), ("name_clusters.concurrency", ClusterConcurrency),
            ("name_clusters.taken_names_cap", ClusterTakenNamesCap), ("name_patterns_draft.batch_size", OperationBatchSize),
            ("name_patterns_draft.concurrency", OperationConcurrency), ("name_patterns_draft.taken_names_cap", OperationTakenNamesCap),
            ("name_episode_processes.batch_size", ProcessBatchSize), ("name_episode_processes.taken_names_cap", ProcessTakenNamesCap),
        })
            if (value < 1)
                throw new ArgumentOutOfRangeException(name, value, name + " must be > 0.");
    }
}
