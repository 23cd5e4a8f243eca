/*
 * Builds the project metrics from one database context. It loads every task-recorder project into
 * memory for the plain counts. It then runs five raw PostgreSQL aggregate queries one after
 * another, and each one reduces a count per project, or per ProjectId, to its max, average, median
 * and min. Each query is awaited before the next starts, as a single EF Core context does not run
 * operations concurrently. Each MetricResult row becomes four ints, with a missing row or a null
 * field read as 0, and all values go into one ProjectsMetrics object.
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

internal sealed class ProjectsMetricsProvider(PSDatabaseContext dataContext) : IAnalyticMetricsProvider<ProjectsMetrics>, IScopedService
{
	public async Task<ProjectsMetrics> GetMetrics(CancellationToken token)
	{
		// Loads all projects, archived ones included, so the four counts below come from one
		// snapshot and active plus archived always equals the total.
		var projects = await dataContext.TaskRecorderProjects.ToListAsync(token);

		var totalProjects = projects.Count;
		var activeProjects = projects.Count(p => !p.IsArchived);
		var archivedProjects = projects.Count(p => p.IsArchived);
		// Counts distinct creators, so repeated creators count once: creators A, A, B give 2.
		var createProjectUniqueUsers = projects.Select(x => x.CreatedBy).Distinct().Count();


		// For each project, counts link rows in TaskRecorderUniversalRecorderLog whose log id
		// belongs to one of that project's UniversalRecorderLogs. Counting the joined column
		// rather than * makes a project with no matches count 0 instead of 1 under the LEFT JOIN.
		var universalLogsCountResult = await dataContext.Database
			.SqlQueryRaw<MetricResult>(@"SELECT 
   MAX(""log_count"") as ""MaxValue"",
   AVG(""log_count"") as ""AvgValue"",
   PERCENTILE_CONT(0.5) WITHIN GROUP (ORDER BY ""log_count"") as ""MedianValue"",
   MIN(""log_count"") as ""MinValue""
FROM (
   SELECT COUNT(m.""UniversalRecorderLogId"")::int as ""log_count""
   FROM ""BusinessKit"".""TaskRecorderProjects"" p
   LEFT JOIN ""BusinessKit"".""TaskRecorderUniversalRecorderLog"" m
       ON m.""UniversalRecorderLogId"" IN (
           SELECT l.""Id"" 
           FROM ""BusinessKit"".""UniversalRecorderLogs"" l 
           WHERE l.""ProjectId"" = p.""Id""
       )
   GROUP BY p.""Id""
) AS subquery")
			.FirstOrDefaultAsync(token);

		// PERCENTILE_CONT interpolates, so the median can be fractional, and Convert.ToInt32
		// rounds to the nearest integer with ties to even. Counts 1, 2, 4 give max 4, avg 2.33 →
		// 2, median 2 and min 1, while counts 1, 4 give median 2.5 → 2. With no projects the
		// aggregates are NULL and fall back to 0.
		var maxUniversalLogsCount = Convert.ToInt32(universalLogsCountResult?.MaxValue ?? 0);
		var avgUniversalLogsCount = Convert.ToInt32(universalLogsCountResult?.AvgValue ?? 0);
		var medianUniversalLogsCount = Convert.ToInt32(universalLogsCountResult?.MedianValue ?? 0);
		var minUniversalLogsCount = Convert.ToInt32(universalLogsCountResult?.MinValue ?? 0);

		// Same shape as the query above, but counts TaskRecorderProjectLogs rows joined directly
		// by TaskRecordProjectId, again giving 0 for projects with none.
		var dialogLogsCountResult = await dataContext.Database
			.SqlQueryRaw<MetricResult>(@"SELECT 
   MAX(""log_count"") as ""MaxValue"",
   AVG(""log_count"") as ""AvgValue"",
   PERCENTILE_CONT(0.5) WITHIN GROUP (ORDER BY ""log_count"") as ""MedianValue"",
   MIN(""log_count"") as ""MinValue""
FROM (
   SELECT COUNT(l.""TaskRecordProjectId"")::int as ""log_count""
   FROM ""BusinessKit"".""TaskRecorderProjects"" p
   LEFT JOIN ""BusinessKit"".""TaskRecorderProjectLogs"" l ON l.""TaskRecordProjectId"" = p.""Id""
   GROUP BY p.""Id""
) AS subquery")
			.FirstOrDefaultAsync(token);

		var maxDialogLogsCount = Convert.ToInt32(dialogLogsCountResult?.MaxValue ?? 0);
		var avgDialogLogsCount = Convert.ToInt32(dialogLogsCountResult?.AvgValue ?? 0);
		var medianDialogLogsCount = Convert.ToInt32(dialogLogsCountResult?.MedianValue ?? 0);
		var minDialogLogsCount = Convert.ToInt32(dialogLogsCountResult?.MinValue ?? 0);

		// Counts rows in the TaskRecorderTaskRecorderProject link table for each project, so a
		// recorder linked to several projects is counted once in each of them.
		var recordersCountResult = await dataContext.Database
			.SqlQueryRaw<MetricResult>(@"SELECT 
   MAX(""recorder_count"") as ""MaxValue"",
   AVG(""recorder_count"") as ""AvgValue"",
   PERCENTILE_CONT(0.5) WITHIN GROUP (ORDER BY ""recorder_count"") as ""MedianValue"",
   MIN(""recorder_count"") as ""MinValue""
FROM (
   SELECT COUNT(m.""TaskRecorderProjectsId"")::int as ""recorder_count""
   FROM ""BusinessKit"".""TaskRecorderProjects"" p
   LEFT JOIN ""BusinessKit"".""TaskRecorderTaskRecorderProject"" m
       ON m.""TaskRecorderProjectsId"" = p.""Id""
   GROUP BY p.""Id""
) AS subquery")
			.FirstOrDefaultAsync(token);

		var maxRecordersCount = Convert.ToInt32(recordersCountResult?.MaxValue ?? 0);
		var avgRecordersCount = Convert.ToInt32(recordersCountResult?.AvgValue ?? 0);
		var medianRecordersCount = Convert.ToInt32(recordersCountResult?.MedianValue ?? 0);
		var minRecordersCount = Convert.ToInt32(recordersCountResult?.MinValue ?? 0);

		// Actions статистика - используем прямой подсчет по ProjectId
		var actionsCountResult = await dataContext.Database
			.SqlQueryRaw<MetricResult>(@"SELECT 
   MAX(""action_count"") as ""MaxValue"",
   AVG(""action_count"") as ""AvgValue"",
   PERCENTILE_CONT(0.5) WITHIN GROUP (ORDER BY ""action_count"") as ""MedianValue"",
   MIN(""action_count"") as ""MinValue""
FROM (
   SELECT COUNT(*)::int as ""action_count""
   FROM ""BusinessKit"".""TaskRecorderProjectActions""
   WHERE ""ProjectId"" IS NOT NULL
   GROUP BY ""ProjectId""
) AS subquery")
			.FirstOrDefaultAsync(token);

		// Unlike the other queries, this one starts from TaskRecorderProjectActions and groups by
		// ProjectId, so projects with no actions never appear. The min is therefore at least 1
		// whenever any action exists, and the average and median cover only projects that have
		// actions.
		var maxActionsInProjectCount = Convert.ToInt32(actionsCountResult?.MaxValue ?? 0);
		var avgActionsInProjectCount = Convert.ToInt32(actionsCountResult?.AvgValue ?? 0);
		var medianActionsInProjectCount = Convert.ToInt32(actionsCountResult?.MedianValue ?? 0);
		var minActionsInProjectCount = Convert.ToInt32(actionsCountResult?.MinValue ?? 0);

		// Processes статистика
		var processesCountResult = await dataContext.Database
			.SqlQueryRaw<MetricResult>(@"SELECT 
   MAX(""process_count"") as ""MaxValue"",
   AVG(""process_count"") as ""AvgValue"",
   PERCENTILE_CONT(0.5) WITHIN GROUP (ORDER BY ""process_count"") as ""MedianValue"",
   MIN(""process_count"") as ""MinValue""
FROM (
   SELECT COUNT(urp.""TaskRecorderProjectId"")::int as ""process_count""
   FROM ""BusinessKit"".""TaskRecorderProjects"" p
   LEFT JOIN ""BusinessKit"".""UniversalRecorderProcesses"" urp
       ON urp.""TaskRecorderProjectId"" = p.""Id""
   GROUP BY p.""Id""
) AS subquery")
			.FirstOrDefaultAsync(token);

		// Counts UniversalRecorderProcesses per project through a LEFT JOIN from projects, so each
		// project without processes adds a 0 to these statistics.
		var maxProcessesCount = Convert.ToInt32(processesCountResult?.MaxValue ?? 0);
		var avgProcessesCount = Convert.ToInt32(processesCountResult?.AvgValue ?? 0);
		var medianProcessesCount = Convert.ToInt32(processesCountResult?.MedianValue ?? 0);
		var minProcessesCount = Convert.ToInt32(processesCountResult?.MinValue ?? 0);

		// Combines the in-memory project counts with the four statistics from each query; no field
		// depends on another, so the order of the queries does not change the result.
		return new ProjectsMetrics
		{
			TotalProjectsCount = totalProjects,
			ActiveProjectsCount = activeProjects,
			ArchiveProjectsCount = archivedProjects,
			CreateProjectUniqueUsersCount = createProjectUniqueUsers,
			UniversalLogsMax = maxUniversalLogsCount,
			UniversalLogsAvg = avgUniversalLogsCount,
			UniversalLogsMedian = medianUniversalLogsCount,
			UniversalLogsMin = minUniversalLogsCount,
			DialogLogsMax = maxDialogLogsCount,
			DialogLogsAvg = avgDialogLogsCount,
			DialogLogsMedian = medianDialogLogsCount,
			DialogLogsMin = minDialogLogsCount,
			ProjectRecordersMax = maxRecordersCount,
			ProjectRecordersAvg = avgRecordersCount,
			ProjectRecordersMedian = medianRecordersCount,
			ProjectRecordersMin = minRecordersCount,
			ProjectActionsMax = maxActionsInProjectCount,
			ProjectActionsAvg = avgActionsInProjectCount,
			ProjectActionsMedian = medianActionsInProjectCount,
			ProjectActionsMin = minActionsInProjectCount,
			FoundProcessesMax = maxProcessesCount,
			FoundProcessesAvg = avgProcessesCount,
			FoundProcessesMedian = medianProcessesCount,
			FoundProcessesMin = minProcessesCount
		};
	}
}
