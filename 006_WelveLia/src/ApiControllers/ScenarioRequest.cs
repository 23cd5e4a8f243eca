namespace WelveLia.ApiControllers;

/// <summary>Single-insert scenario (POST process-intelligence/scenario): NewActivity goes between FromActivity and ToActivity.</summary>
public sealed record ScenarioRequest(
    string FromActivity,
    string ToActivity,
    string NewActivity,
    double? DurationMinHours = null,
    double? DurationModeHours = null,
    double? DurationMaxHours = null,
    double? CatchRate = null,
    string? ReworkLoopActivity = null,
    DateTime? FromDateUtc = null);
