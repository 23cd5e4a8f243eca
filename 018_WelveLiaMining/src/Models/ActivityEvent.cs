/*
 * Holds a case's activity events in the given order, each with a start time and an optional end
 * time, duration and string attributes.
 */
using System.Collections.Generic;

namespace WelveLia.Mining.Models;

public sealed record EventTrace(
    string CaseId,
    IReadOnlyList<ActivityEvent> Events);

public sealed record ActivityEvent(
    string ActivityName,
    DateTime Timestamp,
    DateTime? EndTimestamp = null,
    TimeSpan? Duration = null,
    IReadOnlyDictionary<string, string>? Attributes = null);
