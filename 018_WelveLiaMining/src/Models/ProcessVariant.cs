namespace WelveLia.Mining.Models;

/// <summary>
/// Процессный вариант: уникальная последовательность активностей + статистика.
/// </summary>
public sealed record ProcessVariant(
    IReadOnlyList<string> ActivitySequence,
    int CaseCount,
    double FrequencyPercent,
    TimeSpan AvgDuration,
    IReadOnlyList<string> CaseIds);
