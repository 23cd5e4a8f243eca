namespace WelveLia.ApiControllers.Intelligence.Dto;

/// <summary>
/// Request body for starting a replay of a context's activity
/// between <paramref name="From"/> and <paramref name="To"/>,
/// limited to <paramref name="MaxTokens"/> tokens.
/// </summary>
public sealed record ReplayStartRequest(
    Guid ContextId,
    DateTime From,
    DateTime To,
    int MaxTokens = 1000);
