using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Результат разбора event log: трейсы, предупреждения качества данных,
/// итоговый маппинг колонок и число пропущенных строк.
/// </summary>
public sealed record EventLogParseResult(
    IReadOnlyList<EventTrace> Traces,
    IReadOnlyList<string> Warnings,
    ColumnMapping ResolvedMapping,
    int SkippedRows);
