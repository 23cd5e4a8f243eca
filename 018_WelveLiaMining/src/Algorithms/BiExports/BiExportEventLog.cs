using WelveLia.Mining.Models.BiExports;

namespace WelveLia.Mining.Algorithms.BiExports;

/// <summary>
/// Внутреннее представление проанализированного журнала событий
/// для экспорта в BI-аналитику.
/// </summary>
/// <param name="AttributeOrder">
/// Порядок проанализированных атрибутов событий в каждой строке событий
/// </param>
/// <param name="Rows">
/// Строки с событиями журнала событий
/// </param>
internal sealed record BiExportEventLog(
    IReadOnlyList<string> AttributeOrder,
    IReadOnlyList<BiExportEventRow> Rows);
