namespace WelveLia.AI.Models.GuardRail;

/// <summary>
/// Result of intent classification.
/// </summary>
public class IntentResult
{
    /// <summary>
    /// Name of the detected intent (e.g. "greeting", "comment_summary", "cost_calculation").
    /// </summary>
    public required string IntentName { get; init; }

    /// <summary>
    /// The processing layer that should handle this intent.
    /// </summary>
    public required ProcessingLayer RecommendedLayer { get; init; }

    /// <summary>
    /// Confidence score (0.0 to 1.0).
    /// </summary>
    public double Confidence { get; init; }

    /// <summary>
    /// Canned response for simple intents (greeting, etc.).
    /// Null for entity/knowledge intents that need LLM.
    /// </summary>
    public string? DirectResponse { get; init; }

    /// <summary>
    /// Parameters extracted by the classifier (e.g. state code, variant id).
    /// </summary>
    public Dictionary<string, string> ExtractedParameters { get; init; } = new();
}
