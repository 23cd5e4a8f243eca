/*
 * Computes how well a BPMN snapshot's Petri net fits the variants recorded in a log snapshot, and
 * stores one result per snapshot pair. CheckAsync first returns any stored result for the pair.
 * Otherwise it loads both snapshots, requires them to share a business process, and calls Compute.
 * Compute deserializes the net, its conversion diagnostics and the weighted variants. It aligns
 * every variant in parallel, derives weighted fitness, coverage, complete-case fitness, grouped
 * deviations and precision, then folds the warnings into a status. Any input that cannot be loaded
 * yields a Failed result via Failed, and that result is persisted like a successful one.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Comparison.Monitoring;

/// <summary>
/// Сопоставление BPMN-снапшота с лог-снапшотом: alignment fitness и precision.
/// Каркас — Petri-сеть десериализованного BPMN-снапшота, вход — варианты из лог-снапшота.
/// </summary>
public sealed class BpmnConformanceService
{
    /// <summary>
    /// Writes enums such as status and stage as their names rather than numbers inside
    /// DiagnosticsJson.
    /// </summary>
    private static readonly JsonSerializerOptions DiagnosticsJsonOptions = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private readonly AiDbContext _dbContext;
    private readonly AlignmentChecker _alignmentChecker;
    private readonly PrecisionCalculator _precisionCalculator;
    private readonly CaseCompletenessAnalyzer _completenessAnalyzer;
    private readonly ILogger<BpmnConformanceService> _logger;

    public BpmnConformanceService(
        AiDbContext dbContext,
        AlignmentChecker alignmentChecker,
        PrecisionCalculator precisionCalculator,
        CaseCompletenessAnalyzer completenessAnalyzer,
        ILogger<BpmnConformanceService> logger)
    {
        _dbContext = dbContext;
        _alignmentChecker = alignmentChecker;
        _precisionCalculator = precisionCalculator;
        _completenessAnalyzer = completenessAnalyzer;
        _logger = logger;
    }

    /// <summary>
    /// The lookup by snapshot pair acts as a cache. A stored result is returned as is, including a
    /// Failed one, so a pair is computed at most once unless its row is removed.
    /// </summary>
    public async Task<ConformanceCheckResult> CheckAsync(Guid bpmnSnapshotId, Guid logSnapshotId, CancellationToken cancellationToken)
    {
        var existing = await _dbContext.ConformanceCheckResults.FirstOrDefaultAsync(
            result => result.BpmnSnapshotId == bpmnSnapshotId && result.LogSnapshotId == logSnapshotId,
            cancellationToken);

        if (existing != null)
        {
            return existing;
        }

        // A missing snapshot throws rather than producing a Failed result, so nothing is stored
        // for unknown ids.
        var bpmn = await _dbContext.ProcessSnapshots.FirstOrDefaultAsync(snapshot => snapshot.Id == bpmnSnapshotId, cancellationToken)
            ?? throw new InvalidOperationException($"Снапшот {bpmnSnapshotId} не найден");

        var log = await _dbContext.ProcessSnapshots.FirstOrDefaultAsync(snapshot => snapshot.Id == logSnapshotId, cancellationToken)
            ?? throw new InvalidOperationException($"Снапшот {logSnapshotId} не найден");

        // Snapshots from different business processes are rejected before any parsing or alignment
        // work.
        if (bpmn.BusinessProcessId != log.BusinessProcessId)
        {
            throw new InvalidOperationException($"Снапшоты принадлежат разным бизнес-процессам: bpmn={bpmn.BusinessProcessId}, log={log.BusinessProcessId}");
        }

        // Compute fills only metric and diagnostic fields, so identity, pair keys and timestamp
        // are assigned here before the insert.
        var computed = Compute(bpmn, log, cancellationToken);
        computed.Id = Guid.NewGuid();
        computed.BpmnSnapshotId = bpmnSnapshotId;
        computed.LogSnapshotId = logSnapshotId;
        computed.BusinessProcessId = log.BusinessProcessId;
        computed.ComputedAt = DateTime.UtcNow;
        _dbContext.ConformanceCheckResults.Add(computed);

        try
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            // Гонка с параллельным вычислением — вернуть уже записанный результат.
            _dbContext.ConformanceCheckResults.Remove(computed);
            // Removing the Added entity detaches it, so a later save on the same context does not
            // retry the failed insert. The pair is then queried again.
            var raced = await _dbContext.ConformanceCheckResults.FirstOrDefaultAsync(
                result => result.BpmnSnapshotId == bpmnSnapshotId && result.LogSnapshotId == logSnapshotId,
                cancellationToken);
            // If no competing row exists, the exception was not a duplicate pair, and the original
            // exception is rethrown.
            if (raced != null)
            {
                return raced;
            }

            throw;
        }

        // Logged only for a freshly stored result, not for cached or raced ones.
        _logger.LogInformation("BpmnConformance {BpmnSnapshotId}→{LogSnapshotId}: Status={Status}, Fitness={Fitness:F3}",
            bpmnSnapshotId, logSnapshotId, computed.Status, computed.Fitness);

        return computed;
    }

    /// <summary>
    /// Полный расчёт над десериализованной моделью и вариантами лога.
    /// При сомнительной конверсии расчёт всё равно выполняется, статус принудительно Degraded.
    /// </summary>
    private ConformanceCheckResult Compute(ProcessSnapshot bpmn, ProcessSnapshot log, CancellationToken cancellationToken)
    {
        var warnings = new List<string>();

        // Each Failed return carries one note and the stage that stopped the work, and no other
        // warnings gathered so far.
        if (string.IsNullOrWhiteSpace(bpmn.PetriNetJson))
        {
            return Failed(ConformanceStage.PetriNetConversion, "bpmn-снапшот не содержит Petri-сети");
        }

        PetriNet petriNet;
        try
        {
            // A JSON literal null deserializes without an exception, which is why the null check
            // below is still reached.
            petriNet = JsonSerializer.Deserialize<PetriNet>(bpmn.PetriNetJson)!;
        }
        catch (JsonException)
        {
            return Failed(ConformanceStage.PetriNetConversion, "Petri-сеть повреждена (невалидный JSON)");
        }

        if (petriNet == null)
        {
            return Failed(ConformanceStage.PetriNetConversion, "Petri-сеть не десериализуется");
        }

        // Missing diagnostics count as reliable. Diagnostics that say unreliable, or that cannot
        // be parsed, still let the calculation run but later force the Degraded status.
        var reliable = true;
        if (!string.IsNullOrWhiteSpace(bpmn.ConversionDiagnosticsJson))
        {
            try
            {
                var diagnostics = JsonSerializer.Deserialize<ConversionDiagnostics>(bpmn.ConversionDiagnosticsJson);
                if (diagnostics != null && !diagnostics.IsReliableForConformance)
                {
                    reliable = false;
                    warnings.AddRange(diagnostics.Warnings);
                }
            }
            catch (JsonException)
            {
                reliable = false;
                warnings.Add("диагностика конверсии повреждена — достоверность неизвестна");
            }
        }

        if (string.IsNullOrWhiteSpace(log.VariantsJson))
        {
            return Failed(ConformanceStage.VariantLoading, "лог-снапшот не содержит вариантов");
        }

        List<SnapshotVariant>? variants;
        try
        {
            variants = JsonSerializer.Deserialize<List<SnapshotVariant>>(log.VariantsJson);
        }
        catch (JsonException)
        {
            return Failed(ConformanceStage.VariantLoading, "варианты повреждены (невалидный JSON)");
        }

        // A VariantsJson of literal null becomes an empty list and fails through the same
        // empty-log branch.
        variants ??= [];
        if (variants.Count == 0)
        {
            return Failed(ConformanceStage.VariantLoading, "лог пуст — вариантов нет");
        }

        // Варианты выравниваются независимо и параллельно; контекст сети строится один раз на всё сравнение.
        var context = _alignmentChecker.BuildContext(petriNet);
        // Each parallel iteration writes only its own slot, so no locking is needed and the array
        // keeps the variant order that the "v{index}" ids below rely on.
        var aligned = new AlignedVariant[variants.Count];
        Parallel.For(0, variants.Count, new ParallelOptions
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount,
            CancellationToken = cancellationToken
        }, index =>
        {
            var variant = variants[index];
            var alignment = _alignmentChecker.Align(context, ToTrace(index, variant), cancellationToken);
            aligned[index] = new AlignedVariant(alignment, variant.Count);
        });

        // Fitness is weighted by each variant's case count. For example, counts 3 and 1 with
        // fitness 1.0 and 0.6 give (3·1.0 + 1·0.6) / 4 = 0.9.
        long totalWeight = 0;
        double weightedFitness = 0;
        var cappedCount = 0;
        foreach (var item in aligned)
        {
            totalWeight += item.Weight;
            weightedFitness += item.Alignment.Fitness * item.Weight;
            if (item.Alignment.SearchBoundHit)
            {
                cappedCount++;
            }
        }

        // If every count is zero, totalWeight stays 0 and fitness defaults to 1.0.
        var fitness = totalWeight > 0 ? weightedFitness / totalWeight : 1.0;
        // Coverage is unweighted, per variant. One capped variant out of four gives 0.75, whatever
        // the case counts.
        var coverage = 1.0 - ((double)cappedCount / variants.Count);
        if (cappedCount > 0)
        {
            warnings.Add($"{cappedCount} вариантов упёрлись в предел поиска A*");
        }

        // The ids "v0", "v1", … are the keys looked up in the completeness dictionary, so both
        // places must build them the same way.
        var weightedSequences = new WeightedSequence[variants.Count];
        for (var index = 0; index < variants.Count; index++)
        {
            weightedSequences[index] = new WeightedSequence($"v{index}", variants[index].Seq, variants[index].Count);
        }

        var completenessByVariant = _completenessAnalyzer.AnalyzeWeighted(weightedSequences).Cases
            .ToDictionary(item => item.CaseId, item => item.Kind);

        // Complete-fitness: варианты, усечённые границей окна, исключены из complete-множества.
        long completeWeight = 0;
        double completeWeightedFitness = 0d;
        for (var index = 0; index < aligned.Length; index++)
        {
            // A variant the analyzer did not report gets the enum's default value. It is only
            // counted when that value equals Complete.
            if (completenessByVariant.GetValueOrDefault($"v{index}") == TraceCompletenessKind.Complete)
            {
                completeWeight += aligned[index].Weight;
                completeWeightedFitness += aligned[index].Alignment.Fitness * aligned[index].Weight;
            }
        }

        // With no complete weight the metric is null rather than 0 or 1, so it is distinguishable
        // from a real score.
        double? completeFitness = completeWeight > 0
            ? completeWeightedFitness / completeWeight
            : null;

        // Incomplete cases are total weight minus complete weight. For example, 10 cases with 7
        // complete gives 3.
        var incompleteCaseCount = (int)(totalWeight - completeWeight);
        if (incompleteCaseCount > 0)
        {
            warnings.Add($"{incompleteCaseCount} кейсов усечены границей окна — исключены из fitness по полным");
        }

        // Non-sync moves are grouped by move type and activity. Each group's Count is the summed
        // weight of the variants containing it, and DeviationCount below is the number of groups,
        // not the number of moves. A move naming neither activity falls under an empty activity.
        var deviations = aligned
            .SelectMany(item => item.Alignment.Moves
                .Where(move => move.Type != AlignmentMoveType.Sync)
                .Select(move => new
                {
                    item.Weight,
                    Type = move.Type.ToString(),
                    Activity = move.LogActivity ?? move.ModelActivity ?? string.Empty
                }))
            .GroupBy(deviation => new { deviation.Type, deviation.Activity })
            .Select(group => new
            {
                Type = group.Key.Type,
                Activity = group.Key.Activity,
                Count = group.Sum(deviation => deviation.Weight)
            })
            .ToList();

        // Precision works from the same net and alignments, so it sees the per-variant weights and
        // moves computed above.
        var precision = _precisionCalculator.Compute(petriNet, aligned, cancellationToken);
        // The method label is always added, so a non-failed result never has an empty warnings
        // list.
        warnings.Add("Метод precision: aligned-prefix-precision-v2");
        if (precision.Degraded)
        {
            warnings.Add($"Precision рассчитана не полностью: {precision.Limitation}");
        }

        // Успех строго: валидная модель, все варианты в пределе поиска, нет Degraded-предупреждений.
        var status = reliable && cappedCount == 0 && !precision.Degraded
            ? ConformanceStatus.Complete
            : ConformanceStatus.Degraded;

        // The stage is null because only Failed results name a stopping stage.
        var diagnosticsOut = new ConformanceDiagnostics(status, null, warnings);

        return new ConformanceCheckResult
        {
            Fitness = fitness,
            Precision = precision.Precision,
            DeviationCount = deviations.Count,
            VariantCount = variants.Count,
            CappedVariantCount = cappedCount,
            AlignmentCoverage = coverage,
            CompleteFitness = completeFitness,
            CompleteCaseCount = (int)completeWeight,
            IncompleteCaseCount = incompleteCaseCount,
            DeviationsJson = JsonSerializer.Serialize(deviations),
            Status = status.ToString(),
            DiagnosticsJson = JsonSerializer.Serialize(diagnosticsOut, DiagnosticsJsonOptions)
        };
    }

    /// <summary>
    /// Only status, diagnostics and an empty deviations array are set. All numeric metrics keep
    /// their defaults, with CompleteFitness left null.
    /// </summary>
    private static ConformanceCheckResult Failed(ConformanceStage stage, string note)
    {
        var diagnostics = new ConformanceDiagnostics(
            ConformanceStatus.Failed,
            stage,
            [note]);

        return new ConformanceCheckResult
        {
            Status = ConformanceStatus.Failed.ToString(),
            DiagnosticsJson = JsonSerializer.Serialize(diagnostics, DiagnosticsJsonOptions),
            DeviationsJson = "[]"
        };
    }

    // Временные метки синтетические: в сравнении участвует только порядок активностей.
    private static EventTrace ToTrace(int index, SnapshotVariant variant) =>
        new($"variant-{index}", variant.Seq
            .Select((activity, position) => new ActivityEvent(activity, DateTime.UtcNow.AddMinutes(position)))
            .ToList());
}
