namespace WelveLia.AI.Models.GuardRail;

/// <summary>
/// Result of guard-rail pipeline processing.
/// </summary>
public class GuardRailResult
{
    /// <summary>
    /// Whether the guard-rail layer handled the request (no LLM needed).
    /// </summary>
    public bool IsHandled { get; init; }

    /// <summary>
    /// Direct response text (populated when IsHandled is true).
    /// </summary>
    public string? Response { get; init; }

    /// <summary>
    /// Which layer produced this result, or <see cref="ProcessingLayer.Intent"/> if passing through.
    /// </summary>
    public required ProcessingLayer HandledBy { get; init; }

    /// <summary>
    /// Intent classification result (populated when available, even on pass-through).
    /// </summary>
    public IntentResult? Intent { get; init; }

    /// <summary>
    /// Enriched system prompt fragment from guard rails (business rules, handoff instructions).
    /// </summary>
    public string? EnrichedContext { get; init; }

    /// <summary>
    /// Creates a pass-through result (request continues to LLM).
    /// </summary>
    public static GuardRailResult PassThrough(ProcessingLayer layer, IntentResult? intent = null)
    {
        // Response stays null and IsHandled false, so the request still goes to the language
        // model. The intent is kept for later steps to use. EnrichedContext is never set here.
        return new GuardRailResult
        {
            IsHandled = false,
            HandledBy = layer,
            Intent = intent
        };
    }

    /// <summary>
    /// Creates a result that was fully handled without LLM.
    /// </summary>
    public static GuardRailResult Handled(string response, ProcessingLayer layer, IntentResult? intent = null)
    {
        // Only this factory sets Response and IsHandled true, so the caller can reply directly
        // without a language model. EnrichedContext stays null.
        return new GuardRailResult
        {
            IsHandled = true,
            Response = response,
            HandledBy = layer,
            Intent = intent
        };
    }
}
