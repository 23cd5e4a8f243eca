/*
 * Recomputes per-process metric thresholds from the newest analysis snapshots. RecalibrateAsync
 * loads a process's snapshots oldest first and keeps the last six. For each of two metrics that
 * has values, it calls UpsertThreshold, which only changes tracked entities. The single
 * SaveChangesAsync at the end commits both metrics together.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.CorporateMemoryLearning;

/// <inheritdoc />
public sealed class ThresholdCalibrationService(AiDbContext dbContext) : IThresholdCalibrationService
{
    /// <summary>
    /// At most six values reach UpsertThreshold, so confidence there is Medium for five or six
    /// values and Low below that.
    /// </summary>
    private const int DefaultWindowSize = 6;

    /// <inheritdoc />
    public async Task RecalibrateAsync(string processName, CancellationToken cancellationToken = default)
    {
        var snapshots = await dbContext.AnalysisSnapshots
            .Where(snapshot => snapshot.ProcessName == processName)
            .OrderBy(snapshot => snapshot.AnalyzedAt)
            .ToListAsync(cancellationToken);

        // With no snapshots, nothing is saved and existing thresholds stay as they were.
        if (snapshots.Count == 0)
        {
            return;
        }

        // Example: with 9 snapshots, the first 3 are skipped and the 6 newest are kept.
        var window = snapshots.Count > DefaultWindowSize
            ? snapshots.Skip(snapshots.Count - DefaultWindowSize).ToList()
            : snapshots;

        var conformanceValues = window
            .Where(snapshot => snapshot.ConformanceFitness.HasValue)
            .Select(snapshot => snapshot.ConformanceFitness!.Value)
            .ToList();

        if (conformanceValues.Count > 0)
        {
            await UpsertThreshold(processName, "conformance_fitness", conformanceValues, ThresholdDirection.LowerIsBad, cancellationToken);
        }

        var cycleTimeValues = window
            .Where(snapshot => snapshot.MedianCycleTime.HasValue)
            .Select(snapshot => snapshot.MedianCycleTime!.Value.TotalHours)
            .ToList();

        if (cycleTimeValues.Count > 0)
        {
            await UpsertThreshold(processName, "median_cycle_time", cycleTimeValues, ThresholdDirection.HigherIsBad, cancellationToken);
        }

        await dbContext.SaveChangesAsync(cancellationToken);
    }

    private async Task UpsertThreshold(string processName, string metricName, List<double> values, ThresholdDirection direction, CancellationToken cancellationToken)
    {
        var sorted = values.OrderBy(value => value).ToList();
        var confidence = sorted.Count switch
        {
            >= 10 => ConfidenceLevel.High,
            >= 5 => ConfidenceLevel.Medium,
            _ => ConfidenceLevel.Low
        };

        // New rows are added to the context but written only by the caller's SaveChangesAsync.
        var threshold = await dbContext.CalibratedThresholds
            .FirstOrDefaultAsync(threshold => threshold.ProcessName == processName && threshold.MetricName == metricName, cancellationToken);

        if (threshold is null)
        {
            threshold = new CalibratedThreshold
            {
                ProcessName = processName,
                MetricName = metricName
            };

            dbContext.CalibratedThresholds.Add(threshold);
        }

        threshold.MedianValue = Percentile(sorted, 0.5);
        threshold.P25Value = Percentile(sorted, 0.25);
        threshold.P75Value = Percentile(sorted, 0.75);
        // The bounds sit on the bad side of the data: the 10th and 5th percentiles when low values
        // are bad, and the 90th and 95th when high values are bad.
        threshold.WarningBound = direction == ThresholdDirection.LowerIsBad ? Percentile(sorted, 0.10) : Percentile(sorted, 0.90);
        threshold.CriticalBound = direction == ThresholdDirection.LowerIsBad ? Percentile(sorted, 0.05) : Percentile(sorted, 0.95);
        threshold.Direction = direction;
        threshold.DataPoints = sorted.Count;
        threshold.Confidence = confidence;
        threshold.CalibratedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Linear interpolation between the closest ranks. Example: for [1,2,3,4] at 0.25, rank is
    /// 0.75, so the result is 1·0.25 + 2·0.75 = 1.75. Callers never pass an empty list.
    /// </summary>
    private static double Percentile(List<double> sorted, double percentile)
    {
        if (sorted.Count == 1)
        {
            return sorted[0];
        }

        var rank = percentile * (sorted.Count - 1);
        var lowerIndex = (int)Math.Floor(rank);
        var upperIndex = (int)Math.Ceiling(rank);
        var weight = rank - lowerIndex;

        // An exact rank, such as the median of five values (rank 2), returns that element
        // directly.
        if (lowerIndex == upperIndex)
        {
            return sorted[lowerIndex];
        }

        return sorted[lowerIndex] * (1.0 - weight) + sorted[upperIndex] * weight;
    }
}
