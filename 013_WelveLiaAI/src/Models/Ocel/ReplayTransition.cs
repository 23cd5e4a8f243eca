/*
 * One weighted step from a source activity to a target activity; duration defaults to 0 and case
 * id to empty.
 */
namespace WelveLia.AI.Models.Ocel;

public sealed record ReplayTransition(
    string SourceActivity,
    string TargetActivity,
    DateTime TimestampUtc,
    int Weight,
    double DurationMs = 0,
    string CaseId = "");
