/*
 * Immutable records giving one case's conformance outcome, rate and each deviating event.
 */
namespace WelveLia.AI.Models.Graph.Dto;

public sealed record ConformanceResult(
    Guid CaseId,
    bool IsConformant,
    double ConformanceRate,
    Deviation[] Deviations
);

public sealed record Deviation(
    Guid EventId,
    string ActivityName,
    Guid ProcessStepId,
    string ExpectedStepName,
    Guid CaseId,
    string CaseExternalId
);
