/*
 * Top-level result: header, working-day count, and two scope summaries for operations and
 * processes.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record ProcessAnalyticsSummaryDto(
    AnalyticsHeaderDto       Header,
    int                      WorkingDays,
    AnalyticsScopeSummaryDto Operations,
    AnalyticsScopeSummaryDto Processes);
