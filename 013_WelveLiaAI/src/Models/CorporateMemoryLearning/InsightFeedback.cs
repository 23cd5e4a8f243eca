namespace WelveLia.AI.Models.CorporateMemoryLearning;

/// <summary>
/// Targeted feedback on a specific insight. Replaces the lossy "delete = useful" coupling
/// from the legacy Annotation system. Use <see cref="InsightFeedbackService.RecordAsync"/>
/// to write — never construct directly, the "Incorrect requires DataIssue" invariant is
/// enforced by FluentValidation at the API edge.
/// </summary>
public class InsightFeedback
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public required string UserId { get; set; }
    public Guid InsightId { get; set; }

    /// <summary>For auditing — the learning loop reads InsightType, but the raw insight type
    /// gets captured so we can detect "this insight ID got different types over time" anomalies.</summary>
    public string InsightType { get; set; } = string.Empty;

    public FeedbackType Feedback { get; set; }
    /// <summary>
    /// Nothing in this class ties DismissReason to Feedback; keeping them consistent is left to
    /// DismissReasonMapping at write time.
    /// </summary>
    public DismissReason? DismissReason { get; set; }
    public string? UserComment { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
