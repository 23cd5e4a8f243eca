/*
 * Reacts to "EventLogPrepared" by reading the run's event traces from the shared discovery
 * context. It builds a directly-follows graph and extracts variants in parallel, storing them
 * under "mining.dfg" and "mining.variants". It then tries to discover a process model: the stored
 * graph is reduced to aggregates, the Inductive Miner builds a process tree, and the tree is
 * converted to a Petri net, with the tree, net and algorithm written back to the context. If there
 * are too many distinct activities, or any non-cancellation error occurs, only the graph is kept
 * and the algorithm is recorded as Dfg. Once the traces are present it emits one "MiningCompleted"
 * signal.
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Discovery;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Модуль автоматического обнаружения: строит DFG, извлекает варианты,
/// обнаруживает модель процесса (Petri net).
/// </summary>
public sealed class ProcessMiningModule : IDiscoveryModule
{
    /// <summary>Потолок числа различных активностей, при котором ещё строится модель.</summary>
    private const int MaxModelActivities = 500;

    private readonly IMiningDiscoveryService _discoveryService;
    private readonly IVariantAnalysisService _variantAnalysisService;
    private readonly ILogger<ProcessMiningModule> _logger;

    public ProcessMiningModule(
        IMiningDiscoveryService discoveryService,
        IVariantAnalysisService variantAnalysisService,
        ILogger<ProcessMiningModule> logger)
    {
        _discoveryService = discoveryService;
        _variantAnalysisService = variantAnalysisService;
        _logger = logger;
    }

    public string Name => "ProcessMining";

    public string Purpose => "Построить DFG и модель процесса, извлечь варианты";

    public IReadOnlyList<string> ReactsTo { get; } = ["EventLogPrepared"];

    public IReadOnlyList<string> Produces { get; } = ["MiningCompleted"];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(
        Signal signal,
        DiscoveryContext context,
        CancellationToken cancellationToken)
    {
        // A missing or empty trace list is an error rather than a no-op, so the method throws
        // instead of emitting "MiningCompleted".
        IReadOnlyList<EventTrace> traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces")
            ?? throw new InvalidOperationException($"Нет event log данных для бизнес-процесса {context.BusinessProcessId}. "
                + "Трейсы должны быть в context (ContextKeys.Traces).");

        if (traces.Count == 0)
        {
            throw new InvalidOperationException($"Пустой event log для бизнес-процесса {context.BusinessProcessId}");
        }

        // Построить DFG
        var dfgTask = Task.Run(
            () => _discoveryService.BuildDfg(traces, new DfgOptions(null, null)),
            cancellationToken);

        // Извлечь варианты
        var variantsTask = Task.Run(
            () => _variantAnalysisService.ExtractVariants(traces, DiscoveryPipelineLimits.MaxVariants),
            cancellationToken);

        // Both tasks are awaited together, so a fault in either surfaces here before anything is
        // written to the context. The token passed to Task.Run only prevents a task from starting;
        // it does not stop a running BuildDfg or ExtractVariants.
        await Task.WhenAll(dfgTask, variantsTask);

        // The graph must be stored before model discovery, which reads it back from "mining.dfg".
        context.Set("mining.dfg", await dfgTask);
        context.Set("mining.variants", await variantsTask);

        // Обнаружение модели процесса; его сбой не прерывает прогон.
        await DiscoverProcessModelAsync(traces, context, cancellationToken);

        // This line is also reached when model discovery failed, because DiscoverProcessModelAsync
        // swallows every exception except cancellation.
        return [Signal.Create("MiningCompleted", context.Id)];
    }

    /// <summary>
    /// Обнаружить модель процесса Inductive Miner'ом. При слишком большом числе
    /// различных активностей модель не строится и прогон идёт только с DFG.
    /// </summary>
    private async Task DiscoverProcessModelAsync(
        IReadOnlyList<EventTrace> traces, DiscoveryContext context, CancellationToken cancellationToken)
    {
        try
        {
            // Normally this finds the graph stored by ProcessAsync; otherwise it rebuilds one with
            // BuildDfg's default options.
            var dfg = context.Get<DirectlyFollowsGraph>("mining.dfg")
                ?? _discoveryService.BuildDfg(traces);
            var aggregates = DirectlyFollowsAggregates.FromDfg(dfg);

            // The count is of distinct activities. For example, 501 activities exceed the ceiling
            // of 500, so the algorithm is recorded as Dfg and "mining.petriNet" is never set.
            if (aggregates.ActivityFrequencies.Count > MaxModelActivities)
            {
                _logger.LogWarning(
                    "Активностей {Count} при потолке {Limit} — модель не строим, прогон идёт с одним DFG. Столько различных шагов означает ненормализованный справочник активностей",
                    aggregates.ActivityFrequencies.Count, MaxModelActivities);
                context.Set("mining.algorithm", DiscoveryAlgorithm.Dfg);
                return;
            }

            // The noise estimate is only logged here and does not change the chosen algorithm.
            double noise = context.GetValueOrDefault<double>("mining.noiseEstimate");
            var algorithm = DiscoveryAlgorithm.NativeInductiveMiner;
            _logger.LogInformation("Обнаружение модели: алгоритм={Algorithm}, шум={Noise:P1}",
                algorithm, noise);

            var petriNet = await Task.Run(
                () => DiscoverPetriNet(aggregates, context), cancellationToken);
            // The net and the algorithm are stored only after conversion succeeds, so a failed run
            // leaves neither key pointing at a partial model.
            context.Set("mining.petriNet", petriNet);
            context.Set("mining.algorithm", algorithm);
            _logger.LogInformation("Модель обнаружена: {Places} мест, {Transitions} переходов",
                petriNet.Places.Count, petriNet.Transitions.Count);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Обнаружение модели — обогащение, основой прогона остаётся анализ по DFG.
            // Сбой алгоритма не должен ронять весь прогон.
            _logger.LogWarning(ex, "Обнаружение модели не удалось — используется только DFG");
            // The filter lets OperationCanceledException propagate out of ProcessAsync, so
            // cancellation is never downgraded to a DFG-only result.
            context.Set("mining.algorithm", DiscoveryAlgorithm.Dfg);
        }
    }

    /// <summary>
    /// Обнаружить модель: Inductive Miner восстанавливает дерево процесса,
    /// которое затем переводится в Petri net.
    /// </summary>
    private PetriNet DiscoverPetriNet(DirectlyFollowsAggregates aggregates, DiscoveryContext context)
    {
        var result = _discoveryService.DiscoverWithInductiveMiner(aggregates);
        // The tree is stored before conversion. If ToPetriNet throws, the context keeps the tree
        // while the algorithm is set to Dfg.
        context.Set("mining.processTree", result.Tree);
        // A nonzero fallback count is only logged; the tree is still converted and used.
        if (result.FlowerFallbackCount > 0)
        {
            _logger.LogInformation("Модель содержит {Count} неструктурированных участков: алгоритм не восстановил порядок шагов",
                result.FlowerFallbackCount);
        }

        return _discoveryService.ToPetriNet(result.Tree);
    }
}
