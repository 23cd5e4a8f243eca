using WelveLia.Mining.Models.BiExports;

namespace WelveLia.Mining.Algorithms.BiExports;

/// <summary>
/// Калькулятор метрик статусов журнала событий для BI-аналитики.
/// </summary>
internal static class BiExportStatusMetricCalculator
{
    /// <summary>
    /// Построить метрики статусов.
    /// </summary>
    /// <param name="events">
    /// Подготовленные строки журнала событий
    /// </param>
    /// <returns>
    /// Метрики статусов
    /// </returns>
    public static IReadOnlyList<BiExportStatusMetric> Calculate(IReadOnlyList<BiExportEventRow> events)
    {
        // Cases that lack a status are this total minus the cases that have it. For example, 10
        // cases with 4 having the status leaves 6 without it.
        var allCasesCount = events.Select(row => row.CaseId).Distinct(StringComparer.Ordinal).Count();

        return events
            .GroupBy(row => row.StatusName, StringComparer.Ordinal)
            .Select(group =>
            {
                var casesCount = group.Select(row => row.CaseId).Distinct(StringComparer.Ordinal).Count();
                var eventsCount = group.Count();

                // Events of other statuses are all events minus this status's events.
                return new BiExportStatusMetric(group.Key, casesCount, allCasesCount - casesCount, eventsCount, events.Count - eventsCount);
            })
            .ToList();
    }
}
