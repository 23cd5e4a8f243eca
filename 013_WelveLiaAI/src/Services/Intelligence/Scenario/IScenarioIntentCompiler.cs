using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Intelligence.Scenario;

/// <summary>LLM output DTO: structured fields the model fills in.</summary>
public sealed class ScenarioIntentDto
{
  public string? FromActivity { get; set; }
  public string? ToActivity { get; set; }
  public string? NewActivity { get; set; }
  public double? DurationMinHours { get; set; }
  public double? DurationModeHours { get; set; }
  public double? DurationMaxHours { get; set; }
  public string? FromDateUtc { get; set; }
  public double? CatchRate { get; set; }
  public string? ReworkLoopActivity { get; set; }
}

/// <summary>NL → scenario intent / plan. RU-first, swappable. May fail — caller checks <c>Understood</c>.</summary>
public interface IScenarioIntentCompiler
{
  Task<ScenarioIntentResult> CompileAsync(string utterance, ScenarioIntentContext context, CancellationToken cancellationToken);

  Task<ScenarioPlanIntentResult> CompilePlanAsync(string utterance, ScenarioIntentContext context, CancellationToken cancellationToken);
}

/// <summary>
/// Intent is never null: every failure path returns an empty DTO with Understood false, and Reason
/// is set only when Understood is false.
/// </summary>
public sealed record ScenarioIntentResult(ScenarioIntentDto Intent, bool Understood, string? Reason);

/// <summary>Grounds the labels/span the intent must reference.</summary>
public sealed record ScenarioIntentContext
{
  /// <summary>
  /// Defaults to empty. With an empty list no label can be matched, so CompileAsync never reports a
  /// request as understood.
  /// </summary>
  public IReadOnlyList<string> AvailableActivities { get; init; } = [];
  /// <summary>
  /// Both ends must be set for the span to reach the model prompt.
  /// </summary>
  public string? DataSpanStart { get; init; }
  public string? DataSpanEnd { get; init; }
}
