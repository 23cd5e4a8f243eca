/*
 * Models a baseline-versus-candidate comparison in which each activity node and each
 * source-to-target edge carries a status and both sides' frequencies and median and average
 * durations; percentage deltas are derived only for Changed items.
 */
namespace WelveLia.Mining.Models;

public sealed record DfgDiffNode(
    string ActivityName,
    DfgDiffStatus Status,
    bool IsStart,
    bool IsEnd,
    int BaselineFrequency,
    int CandidateFrequency,
    TimeSpan BaselineMedianDuration,
    TimeSpan CandidateMedianDuration,
    TimeSpan BaselineAvgDuration,
    TimeSpan CandidateAvgDuration)
{
    /// <summary>
    /// Zero unless Status is Changed with a positive baseline, so zero may mean no comparison.
    /// Example: 40 to 50 gives 25.
    /// </summary>
    public double FrequencyDeltaPercent => Status == DfgDiffStatus.Changed && BaselineFrequency > 0
        ? (CandidateFrequency - BaselineFrequency) * 100.0 / BaselineFrequency
        : 0;

    /// <summary>
    /// TimeSpan division yields a plain ratio, so a median going from 4 min to 5 min gives 1/4 *
    /// 100 = 25; a non-Changed status or a zero baseline gives 0.
    /// </summary>
    public double MedianDeltaPercent => Status == DfgDiffStatus.Changed && BaselineMedianDuration > TimeSpan.Zero
        ? (CandidateMedianDuration - BaselineMedianDuration) / BaselineMedianDuration * 100.0
        : 0;
}

public sealed record DfgDiffEdge(
    string Source,
    string Target,
    DfgDiffStatus Status,
    int BaselineFrequency,
    int CandidateFrequency,
    TimeSpan BaselineMedianDuration,
    TimeSpan CandidateMedianDuration,
    TimeSpan BaselineAvgDuration,
    TimeSpan CandidateAvgDuration)
{
    /// <summary>
    /// Same rule as the node's delta: 200 to 150 gives -25.
    /// </summary>
    public double FrequencyDeltaPercent => Status == DfgDiffStatus.Changed && BaselineFrequency > 0
        ? (CandidateFrequency - BaselineFrequency) * 100.0 / BaselineFrequency
        : 0;

    public double MedianDeltaPercent => Status == DfgDiffStatus.Changed && BaselineMedianDuration > TimeSpan.Zero
        ? (CandidateMedianDuration - BaselineMedianDuration) / BaselineMedianDuration * 100.0
        : 0;
}

public sealed record DfgDiff(
    IReadOnlyList<DfgDiffNode> Nodes,
    IReadOnlyList<DfgDiffEdge> Edges);
