/*
 * Computes task-marking statistics for recorded logs from the database. It runs two LINQ counts
 * and then two raw PostgreSQL aggregate queries, one for the distribution per log and one for the
 * distribution per action. GetMetrics awaits each query before starting the next on the same
 * context. It rounds every aggregate to an integer before filling the LogMarkupMetrics result.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Domain.Common.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

internal sealed class LogMarkupMetricsProvider : IAnalyticMetricsProvider<LogMarkupMetrics>, IScopedService
{
    /// <summary>
    /// This one context serves all four queries, which is why they are awaited in turn: an EF Core
    /// context does not allow concurrent operations.
    /// </summary>
    private readonly PSDatabaseContext _dataContext;

    public LogMarkupMetricsProvider(PSDatabaseContext dataContext)
    {
        _dataContext = dataContext;
    }

    public async Task<LogMarkupMetrics> GetMetrics(CancellationToken token)
    {
        // Сколько всего журналов помечено (имеют узлы типа ToggleAction)
        var markedDialogLogsCount = await _dataContext.TaskRecorderProjectLogs
            .Where(x => x.Nodes.Any(n => n.NodeType == LogNodeType.Task))
            .CountAsync(token);

        // Сколько всего помеченных действий в системе
        var totalMarkedActionsCount = await _dataContext.TaskRecorderProjectLogs
            .SumAsync(x => x.Nodes.Count(n => n.NodeType == LogNodeType.Task), token);

        // Статистика по количеству помеченных действий в одном журнале (SQL с PERCENTILE_CONT)
        var dialogLogActionsStats = await _dataContext.Database.SqlQuery<MetricResult>($@"SELECT 
   MAX(node_count) as ""MaxValue"",
   AVG(node_count) as ""AvgValue"",
   PERCENTILE_CONT(0.5) WITHIN GROUP (ORDER BY node_count) as ""MedianValue"",
   MIN(node_count) as ""MinValue""
FROM (
   SELECT COUNT(*) as node_count
   FROM ""BusinessKit"".""TaskRecorderProjectLogs"" l
   JOIN ""BusinessKit"".""TaskRecorderProjectLogNodes"" n ON n.""SourceLogId"" = l.""Id""
   WHERE n.""NodeType"" = {LogNodeType.Task}
   GROUP BY l.""Id""
) AS subquery")
            .FirstOrDefaultAsync(token);

        // SqlQuery sends the interpolated Task value as a SQL parameter. The inner join and GROUP
        // BY keep only logs with at least one Task node, so a log with none never pulls the
        // minimum down to 0. When no row or no value comes back, the ?. and ?? fallbacks give 0.
        // Convert.ToInt32 rounds fractional values to the nearest integer with ties to even, so an
        // average or median of 2.5 becomes 2.
        var maxActionsInLogDict = Convert.ToInt32(dialogLogActionsStats?.MaxValue ?? 0);
        var avgActionsInLogDict = Convert.ToInt32(dialogLogActionsStats?.AvgValue ?? 0);
        var medianActionsInLogDict = Convert.ToInt32(dialogLogActionsStats?.MedianValue ?? 0);
        var minActionsInLogDict = Convert.ToInt32(dialogLogActionsStats?.MinValue ?? 0);

        // Статистика по количеству событий в одном действии (SQL с PERCENTILE_CONT)
        var eventsInActionStats = await _dataContext.Database.SqlQueryRaw<MetricResult>(@"SELECT 
   MAX(avg_events) as ""MaxValue"",
   AVG(avg_events) as ""AvgValue"",
   PERCENTILE_CONT(0.5) WITHIN GROUP (ORDER BY avg_events) as ""MedianValue"",
   MIN(avg_events) as ""MinValue""
FROM (
   SELECT AVG(event_counts.cnt) as avg_events
   FROM ""BusinessKit"".""TaskRecorderProjectActions"" pa
   JOIN (
       SELECT t.""ActionId"", COUNT(e.""Id"") as cnt
       FROM ""BusinessKit"".""TaskRecorderProjectActionsTemplates"" t
       LEFT JOIN ""BusinessKit"".""TaskRecordProjectTaskTemplateEvent"" e
           ON e.""ActionTemplateId"" = t.""Id""
       GROUP BY t.""ActionId"", t.""Id""
   ) AS event_counts ON event_counts.""ActionId"" = pa.""Id""
   GROUP BY pa.""Id""
) AS subquery").FirstOrDefaultAsync(token);

        // The LEFT JOIN counts each template's events, so a template with no events counts as 0.
        // Each action's value is the average over its templates, and actions with no templates
        // drop out of the inner join. For example, an action whose two templates hold 1 and 4
        // events contributes 2.5, which is then rounded as above.
        var maxEventsInActionDict = Convert.ToInt32(eventsInActionStats?.MaxValue ?? 0);
        var avgEventsInActionDict = Convert.ToInt32(eventsInActionStats?.AvgValue ?? 0);
        var medianEventsInActionDict = Convert.ToInt32(eventsInActionStats?.MedianValue ?? 0);
        var minEventsInActionDict = Convert.ToInt32(eventsInActionStats?.MinValue ?? 0);

        // The two counts are stored as the LINQ queries returned them; every other field is one of
        // the rounded SQL aggregates.
        return new LogMarkupMetrics
        {
            MarkedDialogLogsCount = markedDialogLogsCount,
            TotalMarkedActionsCount = totalMarkedActionsCount,
            ActionsInLogMax = maxActionsInLogDict,
            ActionsInLogAvg = avgActionsInLogDict,
            ActionsInLogMedian = medianActionsInLogDict,
            ActionsInLogMin = minActionsInLogDict,
            EventsInActionMax = maxEventsInActionDict,
            EventsInActionAvg = avgEventsInActionDict,
            EventsInActionMin = minEventsInActionDict,
            EventsInActionMedian = medianEventsInActionDict,
        };
    }
}
