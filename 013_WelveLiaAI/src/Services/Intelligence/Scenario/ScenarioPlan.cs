namespace WelveLia.AI.Services.Intelligence.Scenario;

/// <summary>A plan is an ordered list of typed steps — insert a block of new activities between two existing
/// ones, or exclude an existing step. The LLM emits it; it is then canonicalised and validated.</summary>
public sealed record ScenarioPlan(IReadOnlyList<ScenarioStep> Steps);

/// <summary>One typed operation in a <see cref="ScenarioPlan"/>.</summary>
public abstract record ScenarioStep;

/// <summary>Insert a new ordered block of activities between two existing activities
/// (A → s1 → s2 → … → B). A single step is a block of one.</summary>
public sealed record InsertSequenceStep(
  string FromActivity,
  string ToActivity,
  IReadOnlyList<NewStep> Steps,
  DateTime? FromDateUtc) : ScenarioStep;

/// <summary>A new activity with its duration distribution and optional catch-rate + rework loop.</summary>
public sealed record NewStep(
  string Name,
  double DurationMinHours,
  double DurationModeHours,
  double DurationMaxHours,
  double? CatchRate,
  string? ReworkLoopActivity);

/// <summary>Exclude an existing activity by label.</summary>
public sealed record ExcludeActivityStep(string Activity) : ScenarioStep;
