/*
 * Holds one detected cycle's kind, node path, case coverage and average extra time.
 */
namespace WelveLia.Mining.Models;

public sealed record Cycle(
    int Id,
    CycleKind Kind,
    IReadOnlyList<string> NodeIds,
    double CaseCoveragePercent,
    TimeSpan AvgExtraDuration)
{
    public bool BaselineMissing { get; init; }
}
