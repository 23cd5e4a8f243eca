/*
 * Reports series metrics. It loads every task-record series with its records to get the series
 * total, the record total and the distinct creator count. It runs one raw PostgreSQL query for the
 * statistics of record counts per series.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

internal sealed class SeriesMetricsProvider(PSDatabaseContext dataContext) : IAnalyticMetricsProvider<SeriesMetrics>, IScopedService
{
		public async Task<SeriesMetrics> GetMetrics(CancellationToken token)
			{
				var seriesList = await dataContext.TaskRecordSeriesList
					.Include(x => x.TaskRecords)
					.ToListAsync(token);

				// LEFT JOIN with COUNT on the joined column gives 0 for a series with no
				// UserTaskRecords, so empty series lower the min and the average.
				var logsPerSeriesResult = await dataContext.Database
					.SqlQueryRaw<MetricResult>(@"SELECT 
   MAX(""log_count"") as ""MaxValue"",
   AVG(""log_count"") as ""AvgValue"",
   PERCENTILE_CONT(0.5) WITHIN GROUP (ORDER BY ""log_count"") as ""MedianValue"",
   MIN(""log_count"") as ""MinValue""
FROM (
   SELECT COUNT(t.""TaskRecordSeriesId"")::int as ""log_count""
   FROM ""BusinessKit"".""TaskRecordSeriesList"" s
   LEFT JOIN ""BusinessKit"".""UserTaskRecords"" t ON t.""TaskRecordSeriesId"" = s.""Id""
   GROUP BY s.""Id""
) AS subquery")
					.FirstOrDefaultAsync(token);

				// A missing row or a NULL aggregate, as when no series exist, becomes 0.
				// Convert.ToInt32 rounds the average and median to the nearest integer with ties
				// to even, so 3.5 gives 4 and 2.5 gives 2.
				var maxLogsPerSeries = Convert.ToInt32(logsPerSeriesResult?.MaxValue ?? 0);
				var avgLogsPerSeries = Convert.ToInt32(logsPerSeriesResult?.AvgValue ?? 0);
				var medianLogsPerSeries = Convert.ToInt32(logsPerSeriesResult?.MedianValue ?? 0);
				var minLogsPerSeries = Convert.ToInt32(logsPerSeriesResult?.MinValue ?? 0);

				return new SeriesMetrics
				{
					TotalSeriesCount = seriesList.Count,
					TotalDialogLogsCount = seriesList.Sum(x => x.TaskRecords.Count),
					LogsPerSeriesMax = maxLogsPerSeries,
					LogsPerSeriesAvg = avgLogsPerSeries,
					LogsPerSeriesMedian = medianLogsPerSeries,
					LogsPerSeriesMin = minLogsPerSeries,
					CreateSeriesUniqueUsersCount = seriesList.Select(x => x.CreatedBy).Distinct().Count()
				};
			}
		}
