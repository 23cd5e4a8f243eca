namespace WelveLia.ApiControllers.Intelligence.Dto;

/// <summary>
/// Request to prefill a storytelling context with user- and PM-category-scoped suggestions derived from recorded analyses.
/// </summary>
/// <param name="ContextId">Storytelling context to populate.</param>
public sealed record NarrationPrefillRequest(Guid ContextId);
