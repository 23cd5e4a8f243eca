/*
 * Immutable row for one event log entry, with period bounds in seconds and a cycle flag.
 */
namespace WelveLia.Mining.Models.BiExports;

public sealed record BiExportTransitionMetric(
    long EventLogId,
    string Period,
    long PeriodMinInSeconds,
    long PeriodMaxInSeconds,
    bool IsCycle);
