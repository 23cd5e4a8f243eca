/*
 * Reacting to "OcelMaterialized", this module reads the object-centric directly-follows graph for
 * the context's business process from the aggregate reader. It projects one perspective per object
 * type and stores the graph and the perspectives in the shared discovery context under
 * "ocpm.ocDfg" and "ocpm.perspectives". It then logs the counts and emits
 * "OcpmDiscoveryCompleted".
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Ocpm;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Ocpm;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Discovery модуль, читающий OCEL-store и строящий OC-DFG.
/// Срабатывает на OcelMaterialized.
/// </summary>
public sealed class OcpmDiscoveryModule : IDiscoveryModule
{
    private readonly IOcpmAggregateReader aggregateReader;
    private readonly ILogger<OcpmDiscoveryModule> logger;

    public OcpmDiscoveryModule(
        IOcpmAggregateReader aggregateReader,
        ILogger<OcpmDiscoveryModule> logger)
    {
        this.aggregateReader = aggregateReader;
        this.logger = logger;
    }

    public string Name => "OcpmDiscovery";
    public string Purpose => "Построение OC-DFG из OCEL store";
    public IReadOnlyList<string> ReactsTo => new[] { "OcelMaterialized" };
    public IReadOnlyList<string> Produces => new[] { "OcpmDiscoveryCompleted" };

    public async Task<IReadOnlyList<Signal>> ProcessAsync(
        Signal signal,
        DiscoveryContext context,
        CancellationToken cancellationToken)
    {
        // The incoming signal's payload is not read; the scope is only the business process id.
        var ocDfg = await aggregateReader.GetOcDfgAsync(
            new OcelAggregateScope { BusinessProcessId = context.BusinessProcessId },
            cancellationToken);
        // ToList runs the projections once, so context readers get a fixed list rather than a
        // deferred query that would call ToPerspective again on each enumeration.
        var perspectives = ocDfg.ObjectTypes
            .Select(objectType => OcDfgProjection.ToPerspective(ocDfg, objectType))
            .ToList();

        context.Set("ocpm.ocDfg", ocDfg);
        // The explicit type argument stores the entry as IReadOnlyList<OcelPerspective> instead of
        // letting it be inferred as List<OcelPerspective>.
        context.Set<IReadOnlyList<OcelPerspective>>("ocpm.perspectives", perspectives);

        logger.LogInformation(
            "OcpmDiscovery: {NodeCount} nodes, {EdgeCount} edges, {TypeCount} object types",
            ocDfg.Nodes.Count, ocDfg.Edges.Count, ocDfg.ObjectTypes.Count);

        return new[] { Signal.Create("OcpmDiscoveryCompleted", context.Id) };
    }
}
