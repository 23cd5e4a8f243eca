/*
 * Matches activity names from the current run's directly-follows graph to the steps of the process
 * map given by the context's MapId, stores the matches under "entity.matches" in the
 * DiscoveryContext and emits one EntitiesResolved signal. ProcessAsync stores an empty match list
 * when there is no map, no map steps or no activities, so later modules still find the key set on
 * those paths. Matching is done by the injected entity resolution service, and ResolveAsync falls
 * back to exact name matching when that call throws.
 */
using Microsoft.Extensions.Logging;

using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Семантическое разрешение сущностей — сопоставление mining-активностей
/// с шагами карты процесса.
/// </summary>
public sealed class EntityResolutionModule(
    IDiscoveryDataProvider dataProvider,
    IEntityResolutionService entityResolutionService,
    ILogger<EntityResolutionModule> logger) : IDiscoveryModule
{
    public string Name => "EntityResolution";
    public string Purpose => "Сопоставить mining-активности с шагами карты процесса";
    public IReadOnlyList<string> ReactsTo => ["MiningCompleted"];
    public IReadOnlyList<string> Produces => ["EntitiesResolved"];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(
        Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Without a map there is nothing to match against, so the DFG is not read at all; the
        // empty list and the signal let the pipeline continue.
        if (context.MapId is null)
        {
            context.Set("entity.matches", Array.Empty<EntityMatch>());
            return [Signal.Create("EntitiesResolved", context.Id)];
        }

        var dfg = context.Get<DirectlyFollowsGraph>("mining.dfg");
        // Unlike a missing map, a missing DFG is an error that stops this module.
        if (dfg is null)
            throw new InvalidOperationException("DFG отсутствует в контексте");

        // Distinct removes repeated activity names among DFG nodes, so each name is resolved once.
        var activities = dfg.Nodes.Select(node => node.ActivityName).Distinct().ToList();

        var mapSteps = await dataProvider.LoadMapStepsAsync(context.MapId.Value, cancellationToken);

        if (mapSteps.Count == 0 || activities.Count == 0)
        {
            context.Set("entity.matches", Array.Empty<EntityMatch>());
            return [Signal.Create("EntitiesResolved", context.Id)];
        }

        var matches = await ResolveAsync(activities, mapSteps, cancellationToken);

        context.Set("entity.matches", matches);
        return [Signal.Create("EntitiesResolved", context.Id)];
    }

    /// <summary>
    /// Семантическое сопоставление через сервис разрешения сущностей. При ошибке сервиса —
    /// детерминированный fallback по точному имени, чтобы конвейер обнаружения не падал.
    /// </summary>
    private async Task<IReadOnlyList<EntityMatch>> ResolveAsync(
        IReadOnlyList<string> activities,
        IReadOnlyList<ProcessStepRef> mapSteps,
        CancellationToken cancellationToken)
    {
        try
        {
            return await entityResolutionService.ResolveEntitiesAsync(activities, mapSteps, cancellationToken);
        }
        catch (Exception exception)
        {
            // Any exception from the service ends up here; the warning records how many of the
            // activities the exact-name matcher paired.
            var fallbackMatches = ExactNameMatcher.Match(activities, mapSteps);
            logger.LogWarning(
                exception,
                "EntityResolution: семантический резолвинг недоступен — fallback на точное сопоставление имён. Сопоставлено {MatchCount} из {ActivityCount} активностей.",
                fallbackMatches.Count,
                activities.Count);
            return fallbackMatches;
        }
    }
}
