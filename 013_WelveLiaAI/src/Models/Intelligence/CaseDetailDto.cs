using System.Collections.Generic;

namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Full per-case detail: the case's steps plus throughput, step and rework counts.
/// </summary>
public sealed record CaseDetailDto(
    string CaseId,
    IReadOnlyList<CaseStepDto> Steps,
    long TotalThroughputMs,
    int StepCount,
    int ReworkCount);
