/*
 * Compares the process variants and directly-follows graph mined in the current discovery run
 * against the stored snapshot for the same business process, and builds a drift report from the
 * comparison. ProcessAsync reads "mining.variants" and "mining.dfg" from the shared
 * DiscoveryContext and loads the stored map with its variants and steps. It then derives three
 * scores: a Jaccard distance over variant fingerprints, the mean frequency change of variants
 * present in both snapshots, and the mean relative change in activity durations. Each run,
 * baseline or not, saves a PigDriftReport row, stores the report under "drift.report" and emits
 * one DriftsDetected signal.
 */
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Discovery.Models;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Обнаружение дрифтов — сравнение текущего обнаружения с предыдущим PIG snapshot.
/// Вычисляет: Structural drift (Jaccard distance), Frequency drift, Performance drift.
/// </summary>
public sealed class DriftDetectionModule(AiDbContext dbContext) : IDiscoveryModule
{
    /// <summary>
    /// The module runs on an EntitiesResolved signal and announces DriftsDetected; both return
    /// paths of ProcessAsync emit exactly that one signal.
    /// </summary>
    public string Name => "DriftDetection";
    public string Purpose => "Обнаружить дрифты процесса сравнением с предыдущим PIG snapshot";
    public IReadOnlyList<string> ReactsTo => ["EntitiesResolved"];
    public IReadOnlyList<string> Produces => ["DriftsDetected"];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(
        Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Missing variants fall back to an empty list, so every stored fingerprint then counts as
        // removed; a missing DFG stays null and makes performance drift 0.
        var currentVariants = context.Get<IReadOnlyList<ProcessVariant>>("mining.variants")
            ?? Array.Empty<ProcessVariant>();
        var currentDfg = context.Get<DirectlyFollowsGraph>("mining.dfg");

        // Загрузить предыдущий PIG snapshot
        var pigMap = await dbContext.PigProcessMaps
            .FirstOrDefaultAsync(m => m.BusinessProcessId == context.BusinessProcessId, cancellationToken);

        // With no stored map for this business process there is nothing to compare against, so a
        // baseline report with all scores 0 and empty lists is saved and published instead.
        if (pigMap is null)
        {
            // Первый snapshot — все дрифт-метрики = 0 (baseline)
            var baselineReport = new DriftReport(
                IsBaseline: true,
                StructuralDriftScore: 0,
                FrequencyDriftScore: 0,
                PerformanceDriftScore: 0,
                NewVariants: Array.Empty<string>(),
                RemovedVariants: Array.Empty<string>(),
                DurationChanges: Array.Empty<DurationChange>());

            await PersistReport(context.BusinessProcessId, baselineReport, cancellationToken);
            context.Set("drift.report", baselineReport);
            return [Signal.Create("DriftsDetected", context.Id)];
        }

        // Both queries are scoped to the found map's Id, so only that snapshot's variants and
        // steps take part in the comparison.
        var previousVariants = await dbContext.PigProcessVariants
            .Where(v => v.ProcessMapId == pigMap.Id)
            .ToListAsync(cancellationToken);

        var previousSteps = await dbContext.PigProcessSteps
            .Where(s => s.ProcessMapId == pigMap.Id)
            .ToListAsync(cancellationToken);

        // 1. STRUCTURAL DRIFT — Jaccard distance между множествами вариантов
        var currentWithFingerprints = currentVariants
            .Select(variant => (variant, Fingerprint: VariantFingerprint.Compute(
                string.Join("->", variant.ActivitySequence))))
            .ToList();

        // Fingerprints are computed from the activity sequence joined with "->" and matched
        // against the stored Fingerprint values; the HashSets collapse variants with equal
        // fingerprints, so each distinct fingerprint counts once in the distance and in the
        // new/removed lists.
        var currentFingerprints = currentWithFingerprints
            .Select(pair => pair.Fingerprint)
            .ToHashSet();
        var previousFingerprints = previousVariants
            .Select(variant => variant.Fingerprint)
            .ToHashSet();

        var structuralDrift = JaccardDistance.Calculate(currentFingerprints, previousFingerprints);

        // Новые и удалённые варианты
        var newVariants = currentFingerprints.Except(previousFingerprints).ToList();
        // Set difference in both directions: new holds fingerprints seen only now, removed holds
        // those seen only in the stored snapshot.
        var removedVariants = previousFingerprints.Except(currentFingerprints).ToList();

        // 2. FREQUENCY DRIFT — средняя абсолютная разница частот общих вариантов
        var frequencyDrift = CalculateFrequencyDrift(currentWithFingerprints, previousVariants);

        // 3. PERFORMANCE DRIFT — изменение среднего времени активностей
        var (performanceDrift, durationChanges) = CalculatePerformanceDrift(
            currentDfg, previousSteps);

        var report = new DriftReport(
            IsBaseline: false,
            StructuralDriftScore: structuralDrift,
            FrequencyDriftScore: frequencyDrift,
            PerformanceDriftScore: performanceDrift,
            NewVariants: newVariants,
            RemovedVariants: removedVariants,
            DurationChanges: durationChanges);

        // The report is saved before it is put into the context, so if saving throws, neither
        // "drift.report" nor the signal is produced.
        await PersistReport(context.BusinessProcessId, report, cancellationToken);

        context.Set("drift.report", report);
        return [Signal.Create("DriftsDetected", context.Id)];
    }

    /// <summary>
    /// Средняя абсолютная разница в частотах вариантов, которые присутствуют в обоих snapshot-ах.
    /// Частоты нормализуются по количеству кейсов каждого snapshot-а.
    /// </summary>
    private static double CalculateFrequencyDrift(
        List<(ProcessVariant variant, string fingerprint)> currentWithFingerprints,
        List<PigProcessVariant> previousVariants)
    {
        // Returns 0 when either side is empty or has zero total cases, which also keeps the
        // divisions below from dividing by zero.
        if (currentWithFingerprints.Count == 0 || previousVariants.Count == 0)
            return 0;

        var totalCurrent = currentWithFingerprints.Sum(pair => pair.variant.CaseCount);
        var totalPrevious = previousVariants.Sum(variant => variant.CaseCount);

        if (totalCurrent == 0 || totalPrevious == 0)
            return 0;

        // Case counts are summed per fingerprint and divided by that snapshot's own total, giving
        // shares that add up to 1 on each side.
        var currentByFingerprint = currentWithFingerprints
            .GroupBy(pair => pair.fingerprint)
            .ToDictionary(group => group.Key, group => (double)group.Sum(pair => pair.variant.CaseCount) / totalCurrent);

        var previousByFingerprint = previousVariants
            .GroupBy(variant => variant.Fingerprint)
            .ToDictionary(group => group.Key, group => (double)group.Sum(variant => variant.CaseCount) / totalPrevious);

        // Only fingerprints present in both snapshots count; for example current A=30, B=70 and
        // previous A=50, C=50 leave common {A}, and |0.30 - 0.50| = 0.2 is the drift. With no
        // overlap the result is 0.
        var commonFingerprints = currentByFingerprint.Keys.Intersect(previousByFingerprint.Keys).ToList();

        if (commonFingerprints.Count == 0)
            return 0;

        // Средняя абсолютная разница (MAE)
        var totalDrift = commonFingerprints.Sum(fingerprint =>
            Math.Abs(currentByFingerprint[fingerprint] - previousByFingerprint[fingerprint]));

        return totalDrift / commonFingerprints.Count;
    }

    /// <summary>
    /// Изменение производительности — сравнение средней длительности активностей
    /// между текущим DFG и предыдущими шагами.
    /// </summary>
    private static (double performanceDrift, List<DurationChange> changes) CalculatePerformanceDrift(
        DirectlyFollowsGraph? currentDfg,
        List<PigProcessStep> previousSteps)
    {
        // No DFG or no stored steps yields zero drift and an empty change list.
        if (currentDfg is null || previousSteps.Count == 0)
            return (0, []);

        // Stored steps without a positive duration are dropped, and when several steps share a
        // name only the first one's duration is kept.
        var previousByActivity = previousSteps
            .Where(step => step.AvgDuration > TimeSpan.Zero)
            .GroupBy(step => step.Name)
            .ToDictionary(group => group.Key, group => group.First().AvgDuration);

        var changes = new List<DurationChange>();

        // Only activities found both in the current DFG and among the stored steps produce a
        // DurationChange; new or vanished activities are ignored here.
        foreach (var node in currentDfg.Nodes)
        {
            if (!previousByActivity.TryGetValue(node.ActivityName, out var prevDuration))
                continue;

            if (prevDuration == TimeSpan.Zero)
                continue;

            // Relative change is (current - previous) / previous in seconds: 10 s before and 15 s
            // now gives 0.5, while 10 s before and 5 s now gives -0.5.
            var relativeChange = (node.AvgDuration - prevDuration).TotalSeconds / prevDuration.TotalSeconds;
            changes.Add(new DurationChange(node.ActivityName, prevDuration, node.AvgDuration, relativeChange));
        }

        // Absolute values are averaged so speedups and slowdowns do not cancel out; the two
        // examples above give a drift of 0.5.
        var performanceDrift = changes.Count > 0
            ? changes.Average(change => Math.Abs(change.RelativeChange))
            : 0;

        return (performanceDrift, changes);
    }

    /// <summary>
    /// Adds one PigDriftReport row per call and saves at once; Details holds JSON with the new and
    /// removed fingerprints and, per step, only the name and relative change, without the absolute
    /// durations.
    /// </summary>
    private async Task PersistReport(Guid businessProcessId, DriftReport report, CancellationToken cancellationToken)
    {
        dbContext.PigDriftReports.Add(new PigDriftReport
        {
            BusinessProcessId = businessProcessId,
            IsBaseline = report.IsBaseline,
            StructuralDriftScore = report.StructuralDriftScore,
            FrequencyDriftScore = report.FrequencyDriftScore,
            PerformanceDriftScore = report.PerformanceDriftScore,
            Details = JsonSerializer.Serialize(new
            {
                report.NewVariants,
                report.RemovedVariants,
                DurationChanges = report.DurationChanges
                    .Select(change => new { change.StepName, change.RelativeChange })
            })
        });

        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
