/*
 * Immutable record pairing an activity name with two long values: a timestamp and a duration.
 */
namespace WelveLia.AI.Models.Intelligence;

public sealed record CaseStepDto(string Activity, long TimestampMs, long DurationMs);
