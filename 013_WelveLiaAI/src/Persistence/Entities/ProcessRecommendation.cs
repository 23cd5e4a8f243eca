namespace WelveLia.AI.Persistence.Entities;

/// Advisory improvement recommendation tied to a business process and optional run.
/// Semantics: actionable state, the accepted run/time baseline, outcome and effect verdict.
public sealed class ProcessRecommendation
{
    public Guid Id { get; set; }
    public Guid BusinessProcessId { get; set; }

    /// Sha256(businessProcessId + type + targetActivity + optional runId) — identity is in DTO after SaveRecommendations.
    public string RecommendationKey { get; set; } = string.Empty;

    /// start-automation | extend-automation | task-to-status.
    public string Type { get; set; } = string.Empty;

    /// Human-readable label of the target (CanonicalName) — stable display name even on reruns with new elementIds.
    public string TargetActivity { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;
    public string Rationale { get; set; } = string.Empty;

    /// Estimated hours reclaimed by acting on the recommendation (0 if unknown).
    public double ExpectedBenefitHours { get; set; }

    /// JSON array of case ids that match this recommendation pattern.
    public string AffectedCasesJson { get; set; } = "[]";

    /// <summary>
    /// Per the key rule above, ProposedRunId enters RecommendationKey only when present, so the
    /// same type and target with and without a run yield different keys.
    /// </summary>
    public Guid? ProposedRunId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Status defaults to lowercase "proposed", so comparisons must use that exact casing.
    /// </summary>
    public string Status { get; set; } = "proposed";

    // ===== Actionable state (006; filled by the orchestrator, the columns already exist) =====
    public DateTime? AcceptedAt { get; set; }
    public Guid? AcceptedByUserId { get; set; }

    /// Set BOTH together at accept via compare-and-set on MeasurementState = NULL; never patched afterwards.
    public string? BaselineMetricName { get; set; }
    public double? BaselineValue { get; set; }
    public Guid? BaselineRunId { get; set; }
    public string? BaselineSnapshotJson { get; set; }

    public DateTime? MeasuredAt { get; set; }
    /// <summary>
    /// EffectDelta below is OutcomeValue minus BaselineValue. For example, a baseline of 12 and an
    /// outcome of 9 give −3.
    /// </summary>
    public double? OutcomeValue { get; set; }

    /// outcome − baseline, employee-hours.
    public double? EffectDelta { get; set; }

    /// Phase B — both NULL in Phase A (no engine bridge in PI.Discovery).
    public double? CausalAttributableDelta { get; set; }
    public double? ControlTrendDelta { get; set; }
    public string? EffectConfidence { get; set; }
    public string? EffectVerdict { get; set; }
    public Guid? MeasuredRunId { get; set; }
}
