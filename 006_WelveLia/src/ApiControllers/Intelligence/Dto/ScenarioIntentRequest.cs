namespace WelveLia.ApiControllers.Intelligence.Dto;

/// <summary>
/// Request body for translating a free-text scenario utterance
/// for a business process into a scenario intent.
/// </summary>
public sealed record ScenarioIntentRequest(
    Guid BusinessProcessId,
    string Utterance,
    IReadOnlyList<string> AvailableActivities,
    string DataSpanStart,
    string DataSpanEnd);
