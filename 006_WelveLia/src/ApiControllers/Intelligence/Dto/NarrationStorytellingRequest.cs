namespace WelveLia.ApiControllers.Intelligence.Dto;

/// <summary>
/// Request for deterministic script and graph graphemes covering one storytelling context and a
/// time window supplied by the client.
/// </summary>
/// <param name="ContextId">Storytelling context to produce Narration for.</param>
/// <param name="From">Inclusive UTC start of the selected slice window.</param>
/// <param name="To">Exclusive UTC end of the selected slice window.</param>
public sealed record NarrationStorytellingRequest(Guid ContextId, DateTime From, DateTime To);
