namespace WelveLia.ApiControllers.Intelligence.Dto;

/// <summary>
/// Request body for composing a scenario plan from its steps.
/// </summary>
public sealed record ScenarioPlanRequest(IReadOnlyList<ScenarioStepRequest> Steps);

/// <summary>One step of a scenario plan.
/// Unused fields for a given <see cref="Kind"/> remain null.</summary>
public sealed record ScenarioStepRequest(
    string Kind,
    string? FromActivity = null,
    string? ToActivity = null,
    IReadOnlyList<NewStepRequest>? NewSteps = null,
    DateTime? FromDateUtc = null,
    string? Activity = null);

/// <summary>One new activity of a scenario step.</summary>
public sealed record NewStepRequest(
    string Name,
    double DurationMinHours,
    double DurationModeHours,
    double DurationMaxHours,
    double? CatchRate = null,
    string? ReworkLoopActivity = null);
