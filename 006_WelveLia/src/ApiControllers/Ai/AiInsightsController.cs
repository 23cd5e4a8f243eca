
/*
 * Declares immutable records that carry AI insight data: evidence made of anomalies, one
 * bottleneck activity, three drift scores and current versus recommended mode, plus a process
 * narrative and a per-run performance summary.
 */
namespace WelveLia.ApiControllers.Ai;

// ──────────────────────────── DTOs ────────────────────────────

public sealed record InsightEvidenceDto(
    string Subject,
    IReadOnlyList<EvidenceAnomalyDto> Anomalies,
    EvidenceBottleneckDto Bottleneck,
    EvidenceDriftDto Drift,
    string CurrentMode,
    string RecommendedMode,
    Guid? AgentRunId = null,
    DateTime? InvestigatedAt = null);

public sealed record EvidenceAnomalyDto(string Type, string Severity, string Description);
public sealed record EvidenceBottleneckDto(string Activity, double AvgSojournMinutes);
public sealed record EvidenceDriftDto(double Structural, double Frequency, double Performance);

/// <summary>
/// FromCache marks a narrative served from a cache rather than newly generated for its WindowDays
/// window.
/// </summary>
public sealed record BusinessProcessNarrativeDto(
    Guid BusinessProcessId,
    int WindowDays,
    string Narrative,
    DateTime GeneratedAt,
    bool FromCache);

/// <summary>
/// CompletedAt is nullable, so a run can be described without a completion time.
/// </summary>
public sealed record BusinessProcessPerformanceDto(
    Guid RunId,
    Guid BusinessProcessId,
    DateTime? CompletedAt,
    CaseDurationDto CaseDurations,
    IReadOnlyList<ActivityPerformanceDto> Activities);
