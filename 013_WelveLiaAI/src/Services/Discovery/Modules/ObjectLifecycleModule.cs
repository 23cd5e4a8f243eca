/*
 * Builds object lifecycle models (states and transitions per object type) for the context's
 * business process once the "OcelMaterialized" signal fires. It first loads the state attribute
 * configured for each object type in the ontology, passes that map to the aggregate reader, and
 * stores the returned lifecycles in the shared discovery context under "ocpm.objectLifecycles".
 * Produces is empty and ProcessAsync returns no signals, so nothing downstream is triggered by
 * this module.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Models.Ocpm;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Ocpm;

namespace WelveLia.AI.Services.Discovery.Modules;

public sealed class ObjectLifecycleModule : IDiscoveryModule
{
    private readonly AiDbContext dbContext;
    private readonly IOcpmAggregateReader aggregateReader;
    private readonly ILogger<ObjectLifecycleModule> logger;

    public ObjectLifecycleModule(
        AiDbContext dbContext,
        IOcpmAggregateReader aggregateReader,
        ILogger<ObjectLifecycleModule> logger)
    {
        this.dbContext = dbContext;
        this.aggregateReader = aggregateReader;
        this.logger = logger;
    }

    public string Name => "ObjectLifecycle";
    public string Purpose => "Модели жизненного цикла объектов (состояния, переходы)";
    public IReadOnlyList<string> ReactsTo => new[] { "OcelMaterialized" };
    public IReadOnlyList<string> Produces => Array.Empty<string>();

    /// <summary>
    /// The incoming signal's payload is not read; only context.BusinessProcessId scopes both the
    /// ontology query and the aggregate read.
    /// </summary>
    public async Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Pass the user-configured state attribute of each object type from the ontology.
        var configuredStates = await dbContext.ObjectTypeDefinitions
            .Where(definition => definition.BusinessProcessId == context.BusinessProcessId)
            .Where(definition => definition.StateAttribute != null)
            .ToDictionaryAsync(
                definition => definition.TypeName,
                definition => definition.StateAttribute ?? string.Empty,
                cancellationToken);

        var lifecycles = await aggregateReader.GetObjectLifecyclesAsync(
            new OcelAggregateScope { BusinessProcessId = context.BusinessProcessId },
            configuredStates,
            cancellationToken);

        // Readers of the context must use this exact key and the type returned by
        // GetObjectLifecyclesAsync.
        context.Set("ocpm.objectLifecycles", lifecycles);

        // Totals are summed across all types; for example, two types with 3 and 4 states log 7
        // states.
        logger.LogInformation(
            "ObjectLifecycle: {TypeCount} типов, {TotalStates} состояний, {TotalTransitions} переходов",
            lifecycles.Count,
            lifecycles.Sum(lifecycle => lifecycle.States.Count),
            lifecycles.Sum(lifecycle => lifecycle.Transitions.Count));

        return Array.Empty<Signal>();
    }
}
