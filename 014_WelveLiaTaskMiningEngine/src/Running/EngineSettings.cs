using WelveLia.TaskMining.Engine.Alphabet;
using WelveLia.TaskMining.Engine.Naming;
using WelveLia.TaskMining.Engine.Operations;
using WelveLia.TaskMining.Engine.Processes;

namespace WelveLia.TaskMining.Engine.Running;

/// <summary>
/// The engine's value-typed settings. They configure a run: how the event log is condensed into a letter
/// sequence, the miner and exporter options, the naming and the process discovery.
///
/// <para>
/// <b>Sections, not a flat row.</b> These stages' knobs arrived one after another, so they are not one grab
/// bag — <see cref="AlphabetSettings"/> abstracts the log (dedup → sessionise → label → embed → cluster),
/// <see cref="MineSettings"/> mines and exports a model, and <see cref="NamingSettings"/> names the per-letter
/// clusters. Keeping each knob with the section it configures means a new stage adds a new type rather than
/// another property here.
/// </para>
///
/// <para>
/// <b>The trainer's sliders, not every column.</b> Of all this, the trainer exposes eight knobs as sliders — the
/// letter cap, the letter-occurrence floor, the miner's support floor and the five process-discovery
/// thresholds — and <see cref="Controls"/>/<see cref="With"/> round-trip exactly those. Everything else keeps
/// the value it was built with.
/// </para>
/// </summary>
public sealed record EngineSettings
{
    private readonly AlphabetSettings _alphabet;
    private readonly MineSettings _mine;
    private readonly NamingSettings _naming;
    private readonly int _idleCapSeconds;
    private readonly ProcessSettings _processes;

    /// <summary>Creates one settings snapshot.</summary>
    public EngineSettings(
        AlphabetSettings Alphabet,
        MineSettings Mine,
        NamingSettings Naming,
        int IdleCapSeconds,
        ProcessSettings Processes)
    {
        _alphabet = Alphabet;
        _mine = Mine;
        _naming = Naming;
        _idleCapSeconds = IdleCapSeconds;
        _processes = Processes;
    }

    /// <summary>The default settings: every section at its defaults and an idle cap of 120 seconds.</summary>
    public static EngineSettings Defaults { get; } = new(
        new AlphabetSettings(),
        new MineSettings(),
        new NamingSettings(),
        120,
        new ProcessSettings());

    /// <summary>The alphabet-building stage's knobs (condense the log into letters).</summary>
    public AlphabetSettings Alphabet
    {
        get => _alphabet;
        init => _alphabet = value;
    }

    /// <summary>The mining/export stage's knobs — the miner's support floor and its training cap.</summary>
    public MineSettings Mine
    {
        get => _mine;
        init => _mine = value;
    }

    /// <summary>The naming stage's knobs, including the prompt overrides.</summary>
    public NamingSettings Naming
    {
        get => _naming;
        init => _naming = value;
    }

    /// <summary>Any episode/event gap longer than this many seconds is capped to exactly this value; default 120.</summary>
    public int IdleCapSeconds
    {
        get => _idleCapSeconds;
        init => _idleCapSeconds = value;
    }

    /// <summary>The shared process-discovery core's five knobs (G/affinity/cluster/MinSupport/MinCoherence).</summary>
    public ProcessSettings Processes
    {
        get => _processes;
        init => _processes = value;
    }

    /// <summary>The eight run settings the trainer presents as its sliders. They are a read-out of this snapshot; <see cref="With"/> is what writes one back.</summary>
    public ControlValues Controls => new(
        Alphabet.RepairLetterCap,
        Alphabet.LetterMinOccurrences,
        Mine.MinSupport,
        Processes.GTimeSeconds,
        Processes.AffinityThreshold,
        Processes.ClusterThreshold,
        Processes.MinSupport,
        Processes.MinCoherence);

    /// <summary>Checks the slider values, the alphabet quota and batch size, and the naming settings.</summary>
    public void Validate()
    {
        // The slider values are checked first, so their errors surface before the quota,
        // batch-size or naming checks.
        Controls.Validate();
        // A quota of 0 passes this check; only negative quotas are rejected.
        if (Alphabet.PerDepartmentQuota < 0)
            throw new ArgumentOutOfRangeException(
                "sample_alphabet.per_department_quota",
                Alphabet.PerDepartmentQuota, "sample_alphabet.per_department_quota must be >= 0.");
        // The batch size must be at least 1, so 0 fails here as well as negative sizes.
        if (Alphabet.EmbedBatchSize < 1)
            throw new ArgumentOutOfRangeException(
                "embed.batch_size", Alphabet.EmbedBatchSize,
                "embed.batch_size must be > 0.");

        // The naming checks run last, so they are reached only when every earlier check has
        // passed.
        Naming.Validate();
    }

    /// <summary>Writes the eight slider values back into the snapshot they belong to (<c>name_clusters.repair_letter_cap</c> ← RepairLetterCap and so on for <c>letter_min_occurrences</c>, <c>mine_patterns.min_support</c>, <c>extract_episodes.{gtime_seconds,affinity_threshold,cluster_threshold,min_support,min_coherence}</c>). The knobs off those sliders — every other alphabet/mine field, the naming knobs and the idle cap — keep whatever they already were.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="values"/> is null.</exception>
    public EngineSettings With(ControlValues values)
    {
        // This null check comes first so a null argument throws ArgumentNullException instead of
        // failing inside Validate.
        ArgumentNullException.ThrowIfNull(values);
        // The values are checked before any copy is made, so out-of-range slider values throw
        // without producing a settings object.
        values.Validate();

        // The nested `with` copies each section and changes only the named fields, so every other
        // alphabet, mine, process and naming knob, and the idle cap, carry over. This snapshot
        // itself is never modified.
        return this with
        {
            Alphabet = Alphabet with { RepairLetterCap = values.ClusterRepairLetterCap, LetterMinOccurrences = values.ClusterLetterMinOccurrences },
            Mine = Mine with { MinSupport = values.MinePatternsMinSupport },
            Processes = Processes with
            {
                GTimeSeconds = values.EpisodesGTimeSeconds,
                AffinityThreshold = values.EpisodesAffinityThreshold,
                ClusterThreshold = values.EpisodesClusterThreshold,
                MinSupport = values.EpisodesMinSupport,
                MinCoherence = values.EpisodesMinCoherence,
            },
        };
    }

    /// <summary>
    /// Returns these settings with the given caps filled in:
    /// <paramref name="maxTrainUnique"/>→<c>sample_alphabet.max_train_unique</c>,
    /// <paramref name="perDepartmentQuota"/>→<c>sample_alphabet.per_department_quota</c>,
    /// <paramref name="maxTrainSequences"/>→<c>mine_patterns.max_train_sequences</c>. Any null argument leaves
    /// that knob untouched; the miner's support threshold stays the slider value.
    /// </summary>
    public EngineSettings WithCaps(int? maxTrainUnique, int? perDepartmentQuota, int? maxTrainSequences)
    {
        // <c>perDepartmentQuota</c> is non-negative if given (<c>null</c> leaves it untouched).
        if (perDepartmentQuota is < 0)
            throw new ArgumentOutOfRangeException(
                nameof(perDepartmentQuota), perDepartmentQuota,
                "sample_alphabet.per_department_quota must be >= 0.");

        // Each `??` falls back to the section's current value, so passing null for all three
        // returns a copy equal to this one. Zero is accepted for every cap.
        return this with
        {
            Alphabet = Alphabet with
            {
                MaxTrainUnique = maxTrainUnique ?? Alphabet.MaxTrainUnique,
                PerDepartmentQuota = perDepartmentQuota ?? Alphabet.PerDepartmentQuota,
            },
            Mine = Mine with { MaxTrainSequences = maxTrainSequences ?? Mine.MaxTrainSequences },
        };
    }

    /// <summary>
    /// Returns these settings with the task-discovery deny-list set to a copy of <paramref name="names"/>,
    /// taken as given.
    /// </summary>
    public EngineSettings WithExcludedProcessNames(IReadOnlyList<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        // ToArray makes a new array, so later changes to the caller's list do not reach the
        // snapshot. Duplicates and empty names are kept as given.
        return this with { Alphabet = Alphabet with { ExcludeProcessNames = names.ToArray() } };
    }

    /// <summary>
    /// Returns this snapshot with the trainer's per-stage agent prompt edits applied — the named
    /// <c>naming</c>-scope stages only. A null or empty body leaves that stage's existing override as it is;
    /// unknown names are ignored.
    /// </summary>
    public EngineSettings WithPromptOverrides(IReadOnlyDictionary<string, string> overrides)
    {
        ArgumentNullException.ThrowIfNull(overrides);
        // The merge starts from the current overrides, so a stage that is missing, null or empty
        // in `overrides` keeps its previous body. It builds a new dictionary, so this snapshot's
        // map is left as it was.
        var merged = new Dictionary<string, string>(Naming.PromptOverrides, StringComparer.Ordinal);
        // Only the three known stage names are looked up, so other keys in `overrides` are
        // silently dropped. Existing overrides for stages outside this list stay in the merged map
        // untouched.
        foreach (var stage in PromptStages)
            if (overrides.TryGetValue(stage, out var body) && !string.IsNullOrEmpty(body))
                merged[stage] = body;
        // The merged map replaces the naming overrides only in the returned copy.
        return this with { Naming = Naming with { PromptOverrides = merged } };
    }

    /// <summary>Splits the snapshot into its five sections, in constructor order.</summary>
    public void Deconstruct(
        out AlphabetSettings Alphabet,
        out MineSettings Mine,
        out NamingSettings Naming,
        out int IdleCapSeconds,
        out ProcessSettings Processes)
    {
        // This order must match the constructor's parameter order so positional deconstruction
        // pairs each out value with the right section.
        Alphabet = this.Alphabet;
        Mine = this.Mine;
        Naming = this.Naming;
        IdleCapSeconds = this.IdleCapSeconds;
        Processes = this.Processes;
    }

    /// <summary>The agent-editable stages a run consumes overrides for.</summary>
    private static readonly string[] PromptStages =
    [
        "name_clusters",
        "name_patterns_draft",
        "name_episode_processes",
    ];
}
