/*
 * Records one activity's name, median duration and impact percentage.
 */
namespace WelveLia.AI.Models.CorporateMemoryLearning;

public sealed record SnapshotBottleneck(
    string ActivityName,
    TimeSpan MedianDuration,
    double ImpactPercent);
