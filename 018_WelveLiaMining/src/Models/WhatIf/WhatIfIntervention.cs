/*
 * Immutable what-if change: a type string, target activity and value, plus optional fields that
 * default to null when not given.
 */
namespace WelveLia.Mining.Models.WhatIf;

public sealed record WhatIfIntervention(
    string Type,
    string Activity,
    double Value,
    string? FromActivity = null,
    string? ToActivity = null,
    string? NewActivity = null,
    double? DurationMinHours = null,
    double? DurationModeHours = null,
    double? DurationMaxHours = null,
    DateTime? FromDateUtc = null,
    double? CatchRate = null,
    string? ReworkLoopActivity = null);
