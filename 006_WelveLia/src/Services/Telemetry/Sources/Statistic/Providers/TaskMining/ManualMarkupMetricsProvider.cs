/*
 * Builds the manual markup analytics block by loading lightweight projections of task recorder
 * projects and task record series, then counting and summarising them in memory. GetMetrics runs
 * the project query and then the series query, each awaited in turn on the one injected context.
 * Each builder turns its rows into totals, status and origin splits, and max/avg/median/min
 * figures via Depth, which gives null for an empty input.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

/// <summary>
/// Manual markup metrics for task recorder projects and their series.
/// </summary>
public class ManualMarkupMetricsProvider(PSDatabaseContext dataContext)
    : IAnalyticMetricsProvider<ManualMarkupBlock>, IScopedService
{
    private readonly PSDatabaseContext _dataContext = dataContext;

    /// <inheritdoc />
    public async Task<ManualMarkupBlock> GetMetrics(CancellationToken token)
    {
        // The two queries are awaited one after the other because EF Core does not allow
        // concurrent operations on a single DbContext instance.
        var projects = await BuildProjectsAsync(token);
        var series = await BuildSeriesAsync(token);

        return new ManualMarkupBlock
        {
            Projects = projects,
            Series = series
        };
    }

    private async Task<ManualMarkupProjectsMetrics> BuildProjectsAsync(CancellationToken token)
    {
        // The anonymous projection computes the collection counts in the query, so only scalar
        // columns and counts are returned rather than whole related rows.
        var projects = await _dataContext.TaskRecorderProjects
            .AsNoTracking()
            .Include(project => project.TaskRecordSeriesList)
            .Include(project => project.ExportedToMaps)
            .Select(project => new
            {
                project.Id,
                project.SourceProjectId,
                project.IsArchived,
                SeriesCount = project.TaskRecordSeriesList.Count,
                ExportedToMapsCount = project.ExportedToMaps.Count
            })
            .ToListAsync(token);

        // SeriesPerProject is null when there are no projects, because Depth returns null for an
        // empty sequence.
        return new ManualMarkupProjectsMetrics
        {
            ProjectsTotal = projects.Count,

            SeriesPerProject = Depth(projects.Select(project => (double)project.SeriesCount)),

            // Projects that have a source project.
            ProjectsDigitized = projects.Count(project => project.SourceProjectId is not null),

            // A project exported to at least one map.
            ProjectsExportedToMap = projects.Count(project => project.ExportedToMapsCount > 0)
        };
    }

    private async Task<ManualMarkupSeriesMetrics> BuildSeriesAsync(CancellationToken token)
    {
        var series = await _dataContext.TaskRecordSeriesList
            .AsNoTracking()
            .Include(series => series.TaskRecords)
            .Include(series => series.AutomationCandidate)
            .Select(series => new
            {
                series.Id,
                series.CreatedBy,
                series.CreatedOn,
                series.AutomationCandidateId,
                series.DeadLine,
                series.Title,
                LogsCount = series.TaskRecords.Count
            })
            .ToListAsync(token);

        var total = series.Count;
        // Counted once and reused, so manual plus from_candidate always equals the total.
        var fromCandidate = series.Count(series => series.AutomationCandidateId is not null);

        // The three status buckets split series by log count and deadline without overlap, so they
        // add up to CountSeriesTotal. SeriesDurationDays measures days from CreatedOn to the
        // current UTC time for series that have logs, and the value changes with each call.
        return new ManualMarkupSeriesMetrics
        {
            CountSeriesTotal = total,
            SeriesByStatus = new Dictionary<string, int>
            {
                // A draft series has no recorded logs yet.
                ["draft"] = series.Count(series => series.LogsCount == 0),

                // Logs recorded, no deadline set.
                ["in_progress"] = series.Count(series => series.LogsCount > 0 && series.DeadLine is null),

                // Logs recorded and a deadline set.
                ["completed"] = series.Count(series => series.LogsCount > 0 && series.DeadLine is not null)
            },
            SeriesByOrigin = new Dictionary<string, int>
            {
                ["manual"] = total - fromCandidate,
                ["from_candidate"] = fromCandidate
            },
            SeriesDurationDays = Depth(series
                .Where(series => series.LogsCount > 0)
                .Select(series => (DateTime.UtcNow - series.CreatedOn).TotalDays)),
            TotalLogsDialogue = series.Sum(series => series.LogsCount),
            LogsPerSeries = Depth(series.Select(series => (double)series.LogsCount)),

            // Distinct users who created series (empty creator ids excluded).
            SeriesCreatedUniqueUsers = series
                .Select(series => series.CreatedBy)
                .Where(creator => creator != Guid.Empty)
                .Distinct()
                .Count()
        };
    }

    /// <summary>
    /// Max / avg / median / min of a series of values, rounded to two
    /// decimals, or null for an empty series.
    /// </summary>
    private static DepthMetrics? Depth(IEnumerable<double> values)
    {
        // Materialised once because the values are read twice, once for sorting and once for
        // Average.
        var list = values.ToList();
        if (list.Count == 0)
        {
            return null;
        }

        var sorted = list.OrderBy(value => value).ToList();
        // Integer division picks the upper middle index, e.g. 4 items give 2 and 3 items give 1.
        var middle = sorted.Count / 2;
        // Odd count takes the middle value, so [1,2,3] gives 2. Even count averages the two middle
        // values, so [1,2,3,10] gives (2+3)/2 = 2.5.
        var median = sorted.Count % 2 == 1
            ? sorted[middle]
            : (sorted[middle - 1] + sorted[middle]) / 2;

        // Math.Round with two digits uses midpoint-to-even rounding by default, and Avg is taken
        // from the unsorted list, which holds the same values.
        return new DepthMetrics
        {
            Max = Math.Round(sorted[^1], 2),
            Avg = Math.Round(list.Average(), 2),
            Median = Math.Round(median, 2),
            Min = Math.Round(sorted[0], 2)
        };
    }
}
