namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Pure data: a single narration segment.
/// </summary>
public sealed record NarrationSegmentPayload(string Text, string? MarkerId, string Layer);
