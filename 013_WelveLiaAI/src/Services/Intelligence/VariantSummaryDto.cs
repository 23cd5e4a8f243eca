namespace WelveLia.AI.Services.Intelligence;

/// <summary>Сводка варианта процесса.</summary>
public sealed record VariantSummaryDto(
    string StepSequence,
    int CaseCount,
    double CoveragePercent,
    double AvgDurationMinutes,
    bool IsGoldenPath,
    string Fingerprint);
