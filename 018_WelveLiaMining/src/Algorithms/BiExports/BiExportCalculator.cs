using WelveLia.Mining.Models;
using WelveLia.Mining.Models.BiExports;

namespace WelveLia.Mining.Algorithms.BiExports;

public static class BiExportCalculator
{
    #region methods solid

    /// <summary>
    /// knownAttributeOrder fixes the leading attribute columns; keys found only in events follow
    /// them.
    /// </summary>
    public static BiExportDataset Calculate(
        IReadOnlyList<EventTrace> traces,
        IReadOnlyList<string> knownAttributeOrder)
    {
        ArgumentNullException.ThrowIfNull(traces);
        ArgumentNullException.ThrowIfNull(knownAttributeOrder);

        // Каждое событие является не только текущим узлом, но и истоком
        // перехода к следующему. Неизвестный последний переход хранится как
        // пустой Target, а не удаляется или придумывается.
        var eventLog = BiExportEventLogBuilder.Build(traces, knownAttributeOrder);
        var rows = eventLog.Rows;
        // All calculators read the same rows, so every output shares one event numbering and one
        // attribute order.
        var paths = BiExportPathCalculator.Calculate(rows);

        return new BiExportDataset(
            rows,
            eventLog.AttributeOrder,
            paths.CaseMetrics,
            BiExportStatusMetricCalculator.Calculate(rows),
            BiExportTransitionMetricCalculator.Calculate(rows),
            BiExportThroughputCalculator.Calculate(rows),
            paths.Timelines);
    }

    #endregion
}
