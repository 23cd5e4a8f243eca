using WelveLia.AI.Models.Intelligence;

namespace WelveLia.AI.Models.Memory.HierarchicalMemory;

/// <summary>
/// Condensed view of <see cref="ProcessKnowledge"/> suitable for prompt injection
/// without exceeding context limits. Used by <see cref="HierarchicalKnowledgeStore"/>
/// to serve cross-session knowledge queries.
/// </summary>
public sealed record ProcessKnowledgeSummary(
    string ProcessName,
    Guid? ProcessMapId,
    int AnalysisRunCount,
    DateTime? LastAnalyzedAt,
    double? LatestConformance,
    double? LatestDrift,
    int CriticalAnomalyCount,
    ProcessStage Stage);
