/*
 * Runs resource analysis over the event traces stored in the discovery context under mining.traces
 * and writes the result back under mining.resourceAnalysis. ProcessAsync calls the analysis
 * service first. It then passes the service's UniqueResources to BuildIdentityOverlayAsync, which
 * joins them with the identity.resourceMap dictionary in the same context and fetches employee
 * summaries in one batch. The overlay changes the result only when it yields at least one entry.
 * No signals are returned; the context is the only output.
 */
using WelveLia.Application.Identity;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Ресурсный анализ: handover matrix, производительность, workload + правая линия ОШС.
/// Читает трейсы из DiscoveryContext, запускает ResourceAnalysisService.
///
/// Identity overlay: если <see cref="IdentityDiscoveryModule"/> ранее
/// положил в контекст <c>identity.resourceMap</c> (raw → employeeId), инжектим его
/// в <c>ResourceAnalysisResult.ResourceIdentities</c>: для каждого распознанного
/// сотрудника подгружаем display name, position, department через
/// <see cref="IEmployeePropertyReader"/> и формируем обогащённую запись.
/// </summary>
public sealed class ResourceMiningModule(
    IResourceAnalysisService resourceAnalysisService,
    IEmployeePropertyReader propertyReader) : IDiscoveryModule
{
    public string Name => "ResourceMining";
    public string Purpose => "Ресурсный анализ: handover matrix, workload, resource-activity + связь с ОШС";
    public IReadOnlyList<string> ReactsTo => ["MiningCompleted"];
    public IReadOnlyList<string> Produces => [];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        var traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces");
        // With no traces nothing is analysed and mining.resourceAnalysis is not written, so any
        // earlier value under that key stays as it was.
        if (traces is null or { Count: 0 })
            return [];

        // Синхронный прогон (handover, workload, bottleneck'и считаются быстро — O(N)).
        var result = resourceAnalysisService.Analyze(traces);

        // Identity overlay — обогащение через IEmployeePropertyReader.
        var identities = await BuildIdentityOverlayAsync(result.UniqueResources, context, cancellationToken);
        // An empty overlay keeps whatever ResourceIdentities Analyze produced; otherwise the
        // record copy made by with replaces only that property.
        if (identities.Count > 0)
        {
            result = result with { ResourceIdentities = identities };
        }

        context.Set("mining.resourceAnalysis", result);

        return [];
    }

    /// <summary>
    /// Читает identity.resourceMap из контекста (заполняется IdentityDiscoveryModule),
    /// подгружает профили сотрудников через IEmployeePropertyReader, формирует список
    /// <see cref="ResourceIdentityEntry"/>. Пустой map или пустой список — возвращаем
    /// пустой список без обращения в БД.
    /// </summary>
    private async Task<IReadOnlyList<ResourceIdentityEntry>> BuildIdentityOverlayAsync(
        IReadOnlyList<string> uniqueResources,
        DiscoveryContext context,
        CancellationToken cancellationToken)
    {
        var resourceMap = context.Get<IReadOnlyDictionary<string, string>>("identity.resourceMap");
        // A missing or empty map returns before any call to the property reader.
        if (resourceMap is null || resourceMap.Count == 0)
            return [];

        // Соберём пары resource → employeeId только для известных трейсу resources.
        var resourceToEmployee = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var resource in uniqueResources)
        {
            // Resources absent from the map, or mapped to a null or empty id, get no entry;
            // several resources may share one employee id.
            if (resourceMap.TryGetValue(resource, out var employeeId) && !string.IsNullOrEmpty(employeeId))
                resourceToEmployee[resource] = employeeId;
        }

        if (resourceToEmployee.Count == 0)
            return [];

        // Один batch-запрос на уникальные employeeIds.
        var uniqueEmployees = resourceToEmployee.Values.Distinct(StringComparer.Ordinal).ToList();
        var profiles = await propertyReader.GetSummariesBatchAsync(uniqueEmployees, cancellationToken);

        var entries = new List<ResourceIdentityEntry>(resourceToEmployee.Count);
        foreach (var (resource, employeeId) in resourceToEmployee)
        {
            // A resource whose employee has no returned summary is dropped silently, so the list
            // can be shorter than resourceToEmployee.
            if (profiles.TryGetValue(employeeId, out var summary))
            {
                entries.Add(new ResourceIdentityEntry(
                    Resource: resource,
                    EmployeeRowId: employeeId,
                    DisplayName: summary.DisplayName,
                    Position: summary.Position,
                    Department: summary.Department));
            }
        }

        return entries;
    }
}
