using System.Collections.Generic;

namespace WelveLia.ApiControllers.Intelligence.Dto;

/// <summary>
/// Цикл в To-Be-карте на уровне дашборда (для overlay conformance).
/// </summary>
public sealed record CycleResponse(
    int Id,
    string Kind,
    IReadOnlyList<string> NodeIds,
    double CaseCoveragePercent,
    double AvgExtraDurationSeconds,
    bool BaselineMissing);
