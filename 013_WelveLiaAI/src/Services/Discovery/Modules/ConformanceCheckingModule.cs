/*
 * Checks how well the run's traces fit the Petri net discovered earlier in the run, writing every
 * result into the shared DiscoveryContext instead of emitting signals. ProcessAsync reads
 * "mining.petriNet" and "mining.traces", logs and skips when either is absent, and moves the
 * synchronous work onto a thread-pool task. CheckViaNative runs token replay over all traces and
 * records fitness, deviations and a model-quality evaluation. Only when fitness is below 1.0 does
 * it run alignment on the deviating traces, capped at DiscoveryPipelineLimits.MaxAlignmentTraces.
 * Failures in either stage are logged and do not stop the pipeline, while cancellation propagates.
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Discovery;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Модуль проверки соответствия трейсов обнаруженной модели. Принимает сигнал
/// <c>MiningCompleted</c> и выполняет conformance checking в два шага: Token Replay
/// (быстрый) и Alignment A* (точный, только для отклонений). Пропускает проверку,
/// если PetriNet отсутствует.
/// </summary>
public sealed class ConformanceCheckingModule : IDiscoveryModule
{
    private readonly IConformanceService conformanceService;
    private readonly ILogger<ConformanceCheckingModule> logger;

    /// <summary>Создаёт модуль с сервисом conformance и логгером.</summary>
    public ConformanceCheckingModule(
        IConformanceService conformanceService,
        ILogger<ConformanceCheckingModule> logger)
    {
        this.conformanceService = conformanceService;
        this.logger = logger;
    }

    /// <summary>Уникальное имя модуля в графе.</summary>
    public string Name => "ConformanceChecking";

    /// <summary>Назначение модуля.</summary>
    public string Purpose => "Проверить соответствие трейсов обнаруженной модели (fitness + девиации)";

    /// <summary>Реагирует на готовую модель процесса.</summary>
    public IReadOnlyList<string> ReactsTo => ["MiningCompleted"];

    /// <summary>Модуль не создаёт производных сигналов.</summary>
    public IReadOnlyList<string> Produces => [];

    /// <summary>
    /// Проверяет соответствие трейсов PetriNet. Выполняет Token Replay, при fitness ниже 1
    /// добивает точный Alignment A*. При отсутствии PetriNet или трейсов проверка пропускается.
    /// </summary>
    public async Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        var petriNet = context.Get<PetriNet>("mining.petriNet");
        if (petriNet == null)
        {
            logger.LogInformation("PetriNet отсутствует — conformance checking пропущен (только DFG)");
            return Array.Empty<Signal>();
        }

        var traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces");
        if (traces == null || traces.Count == 0)
        {
            logger.LogWarning("Трейсы не найдены — conformance checking пропущен");
            return Array.Empty<Signal>();
        }

        try
        {
            // Task.Run keeps the CPU-bound replay and alignment off the caller's thread; the token
            // goes both to Task.Run and into the work, so cancellation is checked before start and
            // again between stages.
            await Task.Run(() => CheckViaNative(petriNet, traces, context, cancellationToken), cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation escape, while any other failure is only logged; values
            // the check already wrote to the context stay there.
            logger.LogWarning(ex, "Conformance не удался — pipeline продолжается без него");
        }

        return Array.Empty<Signal>();
    }

    /// <summary>Token Replay (быстрый) + Alignment A* (медленный, только отклонения).</summary>
    private void CheckViaNative(PetriNet petriNet, IReadOnlyList<EventTrace> traces, DiscoveryContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var trResult = conformanceService.CheckConformance(petriNet, traces);

        // Written before alignment starts, so fitness, deviations and method survive even if
        // alignment later fails.
        context.Set("mining.fitness", trResult.FitnessScore);
        context.Set("conformance.method", "native_hybrid");
        context.Set("conformance.deviations", trResult.Deviations);
        logger.LogInformation(
            "Token Replay: fitness={Fitness:F2}, conforming={Conforming}/{Total}",
            trResult.FitnessScore, trResult.ConformingTraces, trResult.TotalTraces);

        // Variants default to an empty list when absent, but the process tree is passed exactly as
        // read, so it may be null.
        var modelQuality = DiscoveredModelEvaluator.Evaluate(
            context.Id,
            petriNet,
            context.Get<ProcessTree>("mining.processTree"),
            trResult.FitnessScore,
            context.Get<IReadOnlyList<ProcessVariant>>("mining.variants") ?? Array.Empty<ProcessVariant>(),
            traces.Count,
            cancellationToken);
        context.Set("conformance.modelQuality", modelQuality);

        // At a fitness of 1.0 or above this stage is skipped, and the method stays
        // "native_hybrid".
        if (trResult.FitnessScore < 1.0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The set counts each case id once even if several deviations share it, and gives
                // constant-time lookups in the filter below.
                var nonConformingCaseIds = trResult.Deviations
                    .Select(deviation => deviation.CaseId)
                    .ToHashSet();
                // Traces keep their original order and are cut at the limit; if the limit were 100
                // and 250 traces matched, only the first 100 would be aligned.
                var nonConformingTraces = traces
                    .Where(trace => nonConformingCaseIds.Contains(trace.CaseId))
                    .Take(DiscoveryPipelineLimits.MaxAlignmentTraces)
                    .ToList();

                // More ids than selected traces usually means the cap cut some off, but it also
                // happens when a deviation's case id matches no trace.
                if (nonConformingCaseIds.Count > nonConformingTraces.Count)
                {
                    logger.LogInformation(
                        "Alignment A*: из {Total} несоответствующих трейсов выравниваются первые {Limit}",
                        nonConformingCaseIds.Count,
                        nonConformingTraces.Count);
                }

                // Zero when no deviation case id matches any trace, in which case alignment is
                // never called.
                if (nonConformingTraces.Count > 0)
                {
                    var alResult = conformanceService.CheckAlignment(petriNet, nonConformingTraces);

                    context.Set("conformance.alignments", alResult.Alignments);
                    // The method is overwritten only after alignment returns, so the context
                    // records which stage produced the stored results.
                    context.Set("conformance.method", "native_hybrid_alignment");

                    logger.LogInformation(
                        "Alignment A*: {Count} non-conforming traces проанализированы, avg fitness={Fitness:F2}",
                        alResult.Alignments.Count, alResult.FitnessScore);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed alignment leaves the replay fitness, deviations, model quality and
                // method already in the context untouched.
                logger.LogWarning(ex,
                    "Alignment A* не удался — используем только Token Replay результаты");
            }
        }
    }
}
