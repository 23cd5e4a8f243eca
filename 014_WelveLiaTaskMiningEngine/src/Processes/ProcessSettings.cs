namespace WelveLia.TaskMining.Engine.Processes;

/// <summary>The tunable knobs of operation-stream process mining. The
/// defaults are the milieu baseline; they are candidates for
/// calibration, not settled constants.</summary>
public sealed record ProcessSettings
{
    /// <summary>Whether process mining runs at all. Off, or with fewer
    /// than <see cref="MinSupport"/> steps, the analysis does not look
    /// for processes and the report says why.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Window <c>G</c>, in seconds, inside which two operations
    /// count as consecutive in the same micro-process. The
    /// working value is 300.</summary>
    public int GTimeSeconds { get; init; } = 300;

    /// <summary>Temporal affinity window <c>W</c>, in seconds.
    /// The working value is 2.</summary>
    public int AffinityWindow { get; init; } = 2;

    /// <summary>Affinity cut <c>τ<sub>o</sub></c>: a pair joins as a
    /// process neighbour only when its summed affinity reaches this.
    /// The working value is 0.5.</summary>
    public double AffinityThreshold { get; init; } = 0.5;

    /// <summary>A neighbour pair must share at least this many distinct
    /// calendar days to stay a neighbour. The working value is
    /// 5.</summary>
    public int MinOperationDays { get; init; } = 5;

    /// <summary>Same filter for window-sharing pairs — neighbours that
    /// are not directly consecutive. The working value is 3.
    /// </summary>
    public int MinNeighbourDays { get; init; } = 3;

    /// <summary>Clustering cut <c>τ<sub>c</sub></c>, in bits: the height
    /// at which the dendrogram is cut into processes. The working
    /// value is 0.1; 0 keeps the raw fringe, raising it cuts the tree
    /// higher and merges more.</summary>
    public double ClusterThreshold { get; init; } = 0.1;

    /// <summary>Longest tolerated run of steps of another process
    /// inside one instance. The working value is 2.</summary>
    public int MaxForeign { get; init; } = 2;

    /// <summary>Fewest distinct operations an instance must contain to
    /// be materialised. The working value is 2.</summary>
    public int MinEpisodeOps { get; init; } = 2;

    /// <summary>Shortest inter-process link (bits) that still joins two
    /// processes into a workflow. The working value is 0.3;
    /// 0 keeps the full connected fringe.</summary>
    public double? ProcessLink { get; init; } = 0.3;

    /// <summary>Link threshold after which the meta-graph stops
    /// densifying: lowering the connectivity cut pools this level
    /// of flow into one workflow, and past it the partition is pinned.
    /// The working value is 3 bits; null skips calibration.</summary>
    public double? ThemeResolution { get; init; } = 3.0;

    /// <summary>Fraction of recurrences a stretch keeps at its heart
    /// when trimmed to the common reading. The working value is
    /// 0.5.</summary>
    public double CoreFraction { get; init; } = 0.5;

    /// <summary>Below this many steps the analysis does not look for
    /// processes. The working value is 5.</summary>
    public int MinSupport { get; init; } = 5;

    /// <summary>Coherence floor for materialised stretches.
    /// Fixed in the milieu, recalibrated against real output; a
    /// recalibration changes a milieu constant, so the value here, the
    /// .NET record default and the report record must agree.</summary>
    public double MinCoherence { get; init; } = 0.5;

    /// <summary>Example stretches gathered per process.</summary>
    public int ExamplesPerProcess { get; init; } = 2;
}
