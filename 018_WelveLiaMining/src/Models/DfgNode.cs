using System;

namespace WelveLia.Mining.Models;

/// <summary>
/// A graph node. Synthetic START and END boundary nodes carry
/// <see cref="TimeSpan.Zero"/> duration and the matching <see cref="IsStart"/> /
/// <see cref="IsEnd"/> flags.
/// </summary>
public sealed record DfgNode(
    string ActivityName,
    int Frequency,
    TimeSpan AvgDuration,
    bool IsStart = false,
    bool IsEnd = false)
{
    /// <summary>
    /// Gets the empirical median duration across actual direct ingress
    /// intervals for this node. Synthetic START/END boundaries retain
    /// <see cref="TimeSpan.Zero"/>.
    /// </summary>
    public TimeSpan MedianDuration { get; init; }

    /// <summary>
    /// Gets the empirical 95th percentile duration across actual direct
    /// ingress intervals. Synthetic START/END boundaries retain
    /// <see cref="TimeSpan.Zero"/>.
    /// </summary>
    public TimeSpan P95Duration { get; init; }

    /// <summary>
    /// Gets the activity-level bottleneck score. Increases with the share
    /// of inbound flow that came from a slow edge — the more this node
    /// behaves like a queue, the higher it ranks.
    /// </summary>
    public double BottleneckScore { get; init; }

    /// <summary>
    /// Gets the activity-level rework score. Increases with the share of
    /// inbound flow that came back from a downstream node.
    /// </summary>
    public double ReworkScore { get; init; }

    /// <summary>
    /// Gets the root-cause-ranking value across the whole
    /// graph, or <see langword="null"/> when the node has not been
    /// scored against incidents.
    /// </summary>
    public double? RcaRank { get; init; }

    /// <summary>
    /// Gets the root-cause cluster identifier, or <see langword="null"/>
    /// when the node has not been clustered or scored against incidents.
    /// </summary>
    public string? RcaClusterId { get; init; }

    /// <summary>
    /// Gets the conformance status for this node.
    /// </summary>
    public ConformanceElementStatus Conformance { get; init; }
}
