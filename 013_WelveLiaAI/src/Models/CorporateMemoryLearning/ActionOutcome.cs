/*
 * Holds one recommendation for a process and the measured result of acting on it. A new instance
 * starts with a fresh Id, a UTC creation time and Recommended status, while the action, metric and
 * completion fields stay null until filled.
 */
namespace WelveLia.AI.Models.CorporateMemoryLearning;

/// <summary>A recommendation and the measured outcome of acting on it.</summary>
public class ActionOutcome
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public required string ProcessName { get; set; }
    public required string Recommendation { get; set; }
    public required string RecommendationType { get; set; }
    public Guid? SourceInsightId { get; set; }
    public Guid? SourceDirectiveId { get; set; }
    public string? ActionTaken { get; set; }
    public DateTime? ActionDate { get; set; }
    public string? MeasuredResult { get; set; }
    public double? MetricBefore { get; set; }
    public double? MetricAfter { get; set; }
    public string? MetricName { get; set; }
    /// <summary>
    /// The estimated ROI and the user-confirmed ROI sit in separate fields, so both can be kept
    /// side by side.
    /// </summary>
    public decimal? AiEstimatedRoi { get; set; }
    public decimal? UserConfirmedRoi { get; set; }
    public ActionStatus Status { get; set; } = ActionStatus.Recommended;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
}
