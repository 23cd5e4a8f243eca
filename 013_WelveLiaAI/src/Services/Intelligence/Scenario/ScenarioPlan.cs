namespace WelveLia.AI.Services.Intelligence.Scenario;

/// <summary>A plan is an ordered list of typed steps — insert a block of new activities between two existing
/// ones, or exclude an existing step. The LLM emits it; it is then canonicalised and validated.</summary>
public sealed record ScenarioPlan(IReadOnlyList<ScenarioStep> Steps);
