/*
 * Immutable per-status row of reach and unreach counts for cases and transitions.
 */
namespace WelveLia.Mining.Models.BiExports;

public sealed record BiExportStatusMetric(
    string StatusName,
    int ReachCaseCount,
    int UnreachCaseCount,
    int ReachTransitionCount,
    int UnreachTransitionCount);
