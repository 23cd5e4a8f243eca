/*
 * Holds one agent run's identifiers, nesting, status, timing and counters in an immutable record.
 */
namespace WelveLia.ApiControllers.Ai
{
  /// <summary>
  /// Positional record whose equality compares all fourteen values; ParentRunId, CompletedAt and
  /// DurationMs may be null.
  /// </summary>
  public sealed record AgentRunSummaryDto(
    System.Guid Id,
    System.Guid BusinessProcessId,
    string SkillId,
    string EntryPoint,
    System.Guid? ParentRunId,
    int Depth,
    string Status,
    string CurrentPhase,
    System.DateTime StartedAt,
    System.DateTime? CompletedAt,
    long? DurationMs,
    int IterationsCount,
    int ToolCallsCount,
    string NarrativeSummary
    );
}
