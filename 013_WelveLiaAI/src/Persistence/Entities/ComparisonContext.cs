namespace WelveLia.AI.Persistence.Entities;

/// A comparison process between process snapshots for one business process.
public class ComparisonContext
{
    public Guid Id { get; set; }
    public Guid BusinessProcessId { get; set; }
    public Guid? ConversationId { get; set; }                // UI link, not a security boundary
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// ResolutionLevel has no default, so new contexts start at 0.
    /// </summary>
    public int ResolutionLevel { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Values of <see cref="ComparisonContext.ResolutionLevel"/>; a new context compares at the activity level.</summary>
public static class ComparisonResolutionLevel
{
    public const int Activities = 0;
}
