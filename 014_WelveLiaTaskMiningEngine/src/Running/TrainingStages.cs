/*
 * Names the training stages as string constants. The engine passes these strings to progress
 * reports, log prefixes and stage-output hooks, so renaming a constant changes what listeners and
 * dump files see.
 */
using System.Collections.Generic;

namespace WelveLia.TaskMining.Engine.Running;

/// <summary>The seventeen training stages, in the order the run reports them.</summary>
public static class TrainingStages
{
    public const string Load = "load";
    public const string Preprocess = "preprocess";
    public const string Tokenize = "tokenize";
    public const string ResolveDepartments = "resolve_departments";
    public const string Embed = "embed";
    public const string FilterEmbed = "filter_embed";
    public const string SampleAlphabet = "sample_alphabet";
    public const string Cluster = "cluster";
    public const string ExtrapolateClusters = "extrapolate_clusters";
    public const string MinePatterns = "mine_patterns";
    public const string NameClusters = "name_clusters";
    public const string NamePatternsDraft = "name_patterns_draft";
    public const string AttributeTime = "attribute_time";
    public const string DiscoverEpisodes = "discover_episodes";
    public const string NameEpisodeProcesses = "name_episode_processes";
    public const string Quality = "quality";
    public const string BuildResult = "build_result";

    /// <summary>
    /// Lists every constant in the same order that EngineTrainer runs them. A stage added to the
    /// trainer must also be added here, at its run position, for callers that enumerate stages
    /// ahead of a run.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = new[]
    {
        Load,
        Preprocess,
        Tokenize,
        ResolveDepartments,
        Embed,
        FilterEmbed,
        SampleAlphabet,
        Cluster,
        ExtrapolateClusters,
        MinePatterns,
        NameClusters,
        NamePatternsDraft,
        AttributeTime,
        DiscoverEpisodes,
        NameEpisodeProcesses,
        Quality,
        BuildResult
    };
}
