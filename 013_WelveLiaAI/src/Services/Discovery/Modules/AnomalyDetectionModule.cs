/*
 * Reacts to GraphUpdated by gathering anomalies for the process map whose id an earlier step
 * stored under "pig.processMapId". There are three sources: rare variants from "mining.variants",
 * step duration changes in a drift report that is not the baseline, and the map's steps with SLA
 * definitions loaded from the database. The combined list goes into the context under
 * "anomaly.results", which ModuleSummaryExtractor counts. It is saved to PigAnomalies only when
 * non-empty, and an AnomaliesFound signal is returned in every successful run.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Discovery.Models;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Modules;

public sealed class AnomalyDetectionModule(AiDbContext dbContext) : IDiscoveryModule
{
    /// <summary>
    /// Variant thresholds are in percent units, so 5.0 means five percent of cases; comparisons are
    /// strict.
    /// </summary>
    private const double RareVariantThreshold = 5.0; // <5% считается редким вариантом
    private const double HighRareVariantThreshold = 1.0; // <1% - высокая критичность
    /// <summary>
    /// These multipliers scale the drift report's PerformanceDriftScore, which
    /// DetectDurationOutliers uses in place of a computed standard deviation.
    /// </summary>
    private const double DurationOutlierMultiplier = 2.0; // duration > 2σ аномалия
    private const double HighDurationOutlierMultiplier = 3.0; // duration > 3σ высокая критичность

    public string Name => "AnomalyDetection";
    public string Purpose => "Обнаружить аномалии: редкие варианты, duration outliers, SLA violations";
    public IReadOnlyList<string> ReactsTo => ["GraphUpdated"];
    public IReadOnlyList<string> Produces => ["AnomaliesFound"];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        // A missing key or Guid.Empty both stop the run with an exception before anything is
        // detected or saved.
        var pigMapId = context.GetValueOrDefault<Guid>("pig.processMapId");
        if (pigMapId == Guid.Empty)
        {
            throw new InvalidOperationException("PigMapId не найден в контексте — PigWriteModule не отработал");
        }

        // Missing variants become an empty list, so this source simply adds nothing.
        var variants = context.Get<IReadOnlyList<ProcessVariant>>("mining.variants") ?? Array.Empty<ProcessVariant>();
        var driftReport = context.Get<DriftReport>("drift.report");
        var anomalies = new List<PigAnomaly>();

        // 1. Редкие варианты (< 5% случаев)
        anomalies.AddRange(DetectRareVariants(variants, pigMapId));

        // 2. Duration outliers (> 2σ для шагов)
        if (driftReport is not null && !driftReport.IsBaseline)
        {
            anomalies.AddRange(DetectDurationOutliers(driftReport, pigMapId));
        }

        // 3. SLA violations
        anomalies.AddRange(await DetectSlaViolations(pigMapId, cancellationToken));

        // Set even when empty, so the summary reports a count of zero rather than an empty object.
        context.Set<IReadOnlyList<PigAnomaly>>("anomaly.results", anomalies);

        // Skipping SaveChanges when nothing was found avoids a useless database round trip.
        if (anomalies.Count > 0)
        {
            dbContext.PigAnomalies.AddRange(anomalies);
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        return [Signal.Create("AnomaliesFound", context.Id)];
    }

    private static List<PigAnomaly> DetectRareVariants(IReadOnlyList<ProcessVariant> variants, Guid pigMapId)
    {
        var anomalies = new List<PigAnomaly>();
        // Sorting ascending puts the rarest variants first, so the cap keeps the rarest ones. A
        // 0.4% variant becomes High, a 3% one Medium, and exactly 5% is not rare.
        var rareVariants = variants
            .Where(variant => variant.FrequencyPercent < RareVariantThreshold)
            .OrderBy(variant => variant.FrequencyPercent)
            .Take(DiscoveryPipelineLimits.MaxRareVariantAnomalies); // Limit to 100 most suspicious

        foreach (var variant in rareVariants)
        {
            var severity = variant.FrequencyPercent < HighRareVariantThreshold ? "High" : "Medium";
            // The "->" join of the activity sequence is the text stored as AffectedEntity.
            var sequenceStr = string.Join("->", variant.ActivitySequence);
            anomalies.Add(new PigAnomaly
            {
                ProcessMapId = pigMapId,
                Type = "RareVariant",
                Severity = severity,
                AffectedEntity = sequenceStr,
                Description = $"Редкий вариант процесса ({variant.FrequencyPercent:F1}%, {variant.CaseCount} кейсов)"
            });
        }

        return anomalies;
    }

    private static List<PigAnomaly> DetectDurationOutliers(DriftReport driftReport, Guid pigMapId)
    {
        var anomalies = new List<PigAnomaly>();
        // A zero score would make the threshold zero and flag every change, so it returns early.
        if (driftReport.PerformanceDriftScore == 0 || driftReport.DurationChanges.Count == 0)
        {
            return anomalies;
        }

        var baselineStdDev = driftReport.PerformanceDriftScore; // Proxy

        foreach (var durationChange in driftReport.DurationChanges)
        {
            // With a score of 0.1 the limits are 0.2 and 0.3; a change of -0.25 gives 0.25, which
            // is Medium and reported as a decrease.
            var relativeChange = Math.Abs(durationChange.RelativeChange);
            if (relativeChange <= DurationOutlierMultiplier * baselineStdDev)
            {
                continue;
            }

            var severity = relativeChange > HighDurationOutlierMultiplier * baselineStdDev ? "High" : "Medium";
            // Direction comes from the signed change while the magnitude uses the absolute value;
            // :P0 prints 0.25 as 25 %.
            var direction = durationChange.RelativeChange > 0 ? "увеличилась" : "уменьшилась";
            anomalies.Add(new PigAnomaly
            {
                ProcessMapId = pigMapId,
                Type = "DurationOutlier",
                Severity = severity,
                AffectedEntity = durationChange.StepName,
                Description = $"Длительность шага {direction} на {relativeChange:P0} " +
                    $"(было {durationChange.OldDuration.TotalMinutes:F0} мин, стало {durationChange.NewDuration.TotalMinutes:F0} мин)"
            });
        }

        return anomalies;
    }

    private async Task<List<PigAnomaly>> DetectSlaViolations(Guid pigMapId, CancellationToken cancellationToken)
    {
        var anomalies = new List<PigAnomaly>();
        // Only this map's steps that have an SLA are loaded, which is why the null-forgiving
        // access below holds.
        var steps = await dbContext.PigProcessSteps
            .Where(step => step.ProcessMapId == pigMapId)
            .Include(step => step.SlaDefinition)
            .Where(step => step.SlaDefinition != null)
            .ToListAsync(cancellationToken);

        foreach (var step in steps)
        {
            var sla = step.SlaDefinition!;
            // The maximum is tested first, so a step above both limits gives one High anomaly, not
            // two. With max 45 and warning 30, an average of 50 minutes is High, 35 is Medium, and
            // exactly 30 is none.
            if (step.AvgDuration > sla.MaxDuration)
            {
                anomalies.Add(new PigAnomaly
                {
                    ProcessMapId = pigMapId,
                    Type = "SlaViolation",
                    Severity = "High",
                    AffectedEntity = step.Name,
                    Description = $"Средняя длительность ({step.AvgDuration.TotalMinutes:F0} мин) " +
                        $"превышает SLA максимум ({sla.MaxDuration.TotalMinutes:F0} мин)"
                });
            }
            else if (step.AvgDuration > sla.WarningThreshold)
            {
                anomalies.Add(new PigAnomaly
                {
                    ProcessMapId = pigMapId,
                    Type = "SlaViolation",
                    Severity = "Medium",
                    AffectedEntity = step.Name,
                    Description = $"Средняя длительность ({step.AvgDuration.TotalMinutes:F0} мин) " +
                        $"превышает порог предупреждения ({sla.WarningThreshold.TotalMinutes:F0} мин)"
                });
            }
        }

        return anomalies;
    }
}
