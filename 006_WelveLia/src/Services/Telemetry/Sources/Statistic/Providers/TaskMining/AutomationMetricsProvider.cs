/*
 * Builds the automation and funnel section of the Task Mining report from two databases.
 * GetMetrics loads every automation candidate with its series and their task records from
 * PSDatabaseContext, then works out all candidate counts and per-candidate distributions in
 * memory. Export milestones come from TelemetryDbContext, and the process total is a single count
 * query on the main context. Depth turns each per-candidate list into rounded min, max, average
 * and median values. The funnel reuses the candidate, series and export counts, so both sections
 * report the same numbers.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Telemetry.Enums;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

/// <summary>
/// Метрики автоматизации и воронки процесса для отчета Task Mining.
/// По дизайн-доку: секция 6.3 (Automation) и 3.7 (Funnel: Processes → Candidates → Map).
/// </summary>
public class AutomationMetricsProvider : IAnalyticMetricsProvider<AutomationMetricsResult>, IScopedService
{
    private PSDatabaseContext _dataContext;
    private WelveLia.Infrastructure.Persistence.Context.TelemetryDbContext _telemetryDbContext;

    public AutomationMetricsProvider(
        PSDatabaseContext dataContext,
        WelveLia.Infrastructure.Persistence.Context.TelemetryDbContext telemetryDbContext)
    {
        _dataContext = dataContext;
        _telemetryDbContext = telemetryDbContext;
    }

    /// <summary>
    /// The queries run one after another on the injected contexts and all honour the token;
    /// candidates and milestones are read without change tracking and nothing is written.
    /// </summary>
    public async Task<AutomationMetricsResult> GetMetrics(CancellationToken token)
    {
        // --- 6.3 Automation: кандидаты + распределение в разрезе
        var candidates = await _dataContext.AutomationCandidates
            .AsNoTracking()
            .Include(candidate => candidate.Series)
            .ThenInclude(series => series.TaskRecords)
            .ToListAsync(token);

        var total = candidates.Count;
        // Only the Process and Operation kinds get a key, so a candidate of any other kind counts
        // toward total but toward neither bucket.
        var bySource = new Dictionary<string, int>
        {
            ["process"] = candidates.Count(c => c.SourceKind == AutomationCandidateSourceKind.Process),
            ["operation"] = candidates.Count(c => c.SourceKind == AutomationCandidateSourceKind.Operation),
        };
        var withSeries = candidates.Count(c => c.Series.Count > 0);
        // A candidate counts here only if at least one of its series has a record; a candidate
        // with series but no records counts in withSeries only.
        var withRecordings = candidates.Count(c => c.Series.Any(series => series.TaskRecords.Count > 0));
        var outdated = 0;

        // One value per candidate, zeros included; for candidates with 0, 2 and 4 series, Depth
        // reports min 0, max 4, average 2 and median 2.
        var seriesPerCandidate = candidates.Select(c => (double)c.Series.Count).ToList();
        // Sums records over all of a candidate's series, so series holding 3 and 1 records give 4.
        var recordingsPerCandidate = candidates
            .Select(c => (double)c.Series.Sum(series => series.TaskRecords.Count))
            .ToList();

        // Cut-off for the 30-day export count, taken in UTC at the moment of the call.
        var since = DateTime.UtcNow.AddDays(-30);

        // --- 6.6 / 6.7: выгрузки RPA-спеки
        var rpaMilestones = await _telemetryDbContext.TtvMilestones
            .AsNoTracking()
            .Where(milestone => (int)milestone.MilestoneType == (int)TtvMilestoneType.RpaDasExported)
            .ToListAsync(token);

        // Each RpaDasExported milestone counts as one export; the filter compares the enum values
        // as integers, and all matching rows are loaded before counting.
        var rpaTotal = rpaMilestones.Count;
        // A milestone at or after the cut-off counts, so an export exactly 30 days old is
        // included.
        var rpa30d = rpaMilestones.Count(milestone => milestone.OccurredAt >= since);

        // Collects the distinct authors of all series, ignoring Guid.Empty, so an author of
        // several series counts once.
        var uniqueSeriesCreators = candidates
            .Where(c => c.Series.Count > 0)
            .SelectMany(c => c.Series)
            .Select(series => series.CreatedBy)
            .Where(creator => creator != Guid.Empty)
            .Distinct()
            .Count();

        // --- 3.7 - Funnel
        var processesMetaTotal = await _dataContext.UniversalRecorderProcesses.CountAsync(token);

        // The funnel repeats total, withSeries and rpaTotal from the automation part, and the
        // outdated ratio is left null when there are no candidates rather than dividing by zero.
        var result = new AutomationMetricsResult
        {
            Automation = new TaskMiningAutomationMetrics
            {
                // 6.3
                CandidatesTotal = total,
                CandidatesBySource = bySource,
                CandidatesOutdated = outdated,
                CandidatesOutdatedRatio = total > 0 ? (double)outdated / total : null,
                CandidatesWithSeries = withSeries,
                SeriesPerCandidate = Depth(seriesPerCandidate),
                RecordingsPerCandidate = Depth(recordingsPerCandidate),
                CandidatesRoutineBuckets = null, // Не реализовано
                RpaSpecExported30d = rpa30d, // 6.6
                RpaSpecExportedTotal = rpaTotal, // 6.7
                CandidatesApprovedUniqueUsers30d = null, // 6.7
                CandidatesApprovedUniqueUsersTotal = uniqueSeriesCreators, // 6.7
            },
            Funnel = new TaskMiningFunnelMetrics
            {
                // ProcessesTotal = кол-во UniversalRecorderProcess (мета о процессах).
                ProcessesTotal = processesMetaTotal,
                ProcessesToCandidate = candidates.Count,
                CandidatesWithSeries = withSeries,
                CandidatesWithRecordings = withRecordings,
                RpaSpecExported = rpaTotal,
                ExportToProcessMap = 0
            }
        };

        return result;
    }

    /// <summary>
    /// Глубинные метрики из массива значений по кандидатам: min/max/avg/median, округление до 2.
    /// </summary>
    private static DepthMetrics? Depth(IReadOnlyList<double> values)
    {
        // The sorted copy gives min, median and max, while the average is taken from the unsorted
        // copy, which yields the same value.
        var list = values.ToList();
        // No candidates means no distribution, so the caller gets null rather than zeros.
        if (list.Count == 0)
        {
            return null;
        }

        var sorted = list.OrderBy(value => value).ToList();
        var mid = sorted.Count / 2;
        // For an even count the two middle values are averaged: [1, 2, 3, 4] gives mid 2 and (2 +
        // 3) / 2 = 2.5, while [1, 5, 9] gives mid 1 and median 5.
        var median = sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;

        // Each value is rounded to two decimals with Math.Round's default rule, which sends
        // midpoints to the even digit.
        return new DepthMetrics
        {
            Max = Math.Round(sorted[^1], 2),
            Avg = Math.Round(list.Average(), 2),
            Median = Math.Round(median, 2),
            Min = Math.Round(sorted[0], 2),
        };
    }
}
