namespace WelveLia.AI.Models.Telemetry;

/// <summary>Time to value of one business process (project): when it was created and when its first AI hypothesis (insight) appeared.</summary>
public sealed record ProcessMiningProjectTtvMetrics(Guid ProjectId, DateTime CreatedAt, DateTime? FirstAiHypothesesGeneratedAt);
