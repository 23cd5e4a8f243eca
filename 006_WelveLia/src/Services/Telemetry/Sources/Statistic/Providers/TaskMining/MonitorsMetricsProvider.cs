/*
 * Computes recorder fleet health for analytics. One query loads the non-deleted recorders, and
 * each one is sorted into a last-seen age bucket and checked for an employee name. A second query
 * counts metadata events per recorder over the last 30 days, grouped in the database. Those counts
 * become daily rates, which Depth reduces to min, max, average and median.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

/// <summary>
/// Fleet health metrics built from TaskMining recorders and RecorderMetadata:
/// last-seen buckets, employee assignment, events-per-recorder-per-day.
/// </summary>
public class MonitorsMetricsProvider :
    IAnalyticMetricsProvider<MonitorsMetrics>,
    IScopedService
{
    private readonly TaskMiningDbContext context;
    private readonly IDateTimeProvider dateTimeProvider;

    public MonitorsMetricsProvider(
        TaskMiningDbContext context,
        IDateTimeProvider dateTimeProvider)
    {
        this.context = context;
        this.dateTimeProvider = dateTimeProvider;
    }

    public async Task<MonitorsMetrics> GetMetrics(CancellationToken token)
    {
        // Read once so that the bucket ages and the 30-day window share the same reference
        // instant.
        var now = this.dateTimeProvider.UtcNow;

        var recorders = await this.context.Recorders
            .Where(recorder => !recorder.IsDeleted)
            .Select(recorder => new
            {
                recorder.Id,
                recorder.LastSeen,
                recorder.Employee,
                recorder.LinkedToMonitorId,
            })
            .ToListAsync(token);

        // All keys are preset to zero so each bucket appears in the result even when no recorder
        // lands in it.
        var activity = new Dictionary<string, int>
        {
            ["<24h"] = 0,
            ["1-7d"] = 0,
            ["8-30d"] = 0,
            [">30d"] = 0,
            ["never"] = 0,
        };

        var assigned = 0;

        foreach (var recorder in recorders)
        {
            var age = now - recorder.LastSeen;
            var hours = age.TotalHours;
            // Upper bounds are exclusive. For example, 100 hours gives "1-7d", while exactly 720
            // hours gives ">30d".
            var bucket = hours < 24 ? "<24h"
                         : hours < 168 ? "1-7d"
                         : hours < 720 ? "8-30d"
                         : ">30d";

            if (hours < 0)
            {
                // future-dated last-seen time (clock skew); count it as fresh
                bucket = "<24h";
            }

            activity[bucket]++;

            // Null, empty or whitespace-only names are not counted as assigned.
            if (!string.IsNullOrWhiteSpace(recorder.Employee))
            {
                assigned++;
            }
        }

        // Events per recorder over the last 30 days — a load signal.
        // This is a SQL aggregate; we do NOT materialize raw rows.
        // Daily normalization happens in code by dividing by 30.
        var since = now.AddDays(-30);

        // Only recorder ids with at least one event in the window come back. Recorders with no
        // events are left out of the rates rather than counted as zero.
        var countsPerRecorder = await this.context.RecorderMetadata
            .Where(meta => meta.RecorderId != null
                           && meta.EventTime >= since)
            .GroupBy(meta => meta.RecorderId!.Value)
            .Select(group => new
            {
                RecorderId = group.Key,
                Count = group.Count()
            })
            .ToListAsync(token);

        // Always divides by 30, however long the recorder has existed. For example, 450 events
        // gives 15.0 per day.
        var perDayValues = countsPerRecorder
            .Select(entry => entry.Count / 30.0d)
            .ToList();

        return new MonitorsMetrics
        {
            RecordersByActivity = activity,
            RecordersAssignedToEmployee = assigned,
            EventsPerRecorderPerDay = Depth(perDayValues),
        };
    }

    /// <summary>
    /// Returns null when there are no rates, so the metric is absent rather than reported as zeros.
    /// </summary>
    private static DepthMetrics? Depth(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return null;
        }

        var sorted = values.OrderBy(value => value).ToList();
        var middle = sorted.Count / 2;
        // For [1,3,5,9], middle is 2, giving (3+5)/2 = 4. For [1,3,5], it takes sorted[1] = 3.
        var median = sorted.Count % 2 == 1
            ? sorted[middle]
            : (sorted[middle - 1] + sorted[middle]) / 2.0d;

        // Rounding to two places happens only here, so the median and average come from unrounded
        // rates.
        return new DepthMetrics
        {
            Max = Math.Round(sorted[^1], 2),
            Avg = Math.Round(values.Average(), 2),
            Median = Math.Round(median, 2),
            Min = Math.Round(sorted[0], 2),
        };
    }
}
