/*
 * On "EventLogUploaded" it gathers every distinct non-blank "resource" attribute value across all
 * events of all traces. For each value it counts the events and takes the first email and display
 * name found in the event attributes. It passes these, with a source scope derived from the
 * ingestion metadata, to the identity resolver, and stores the returned map at
 * "identity.resourceMap". Without traces or job metadata it does nothing, and it emits no signals.
 */
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Services.Identity;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Резолвит уникальные значения колонки исполнителя (атрибут «resource»)
/// журнала событий в сотрудников ОШС. Карта сопоставлений сохраняется в контексте прогона.
/// </summary>
public sealed class ResourceIdentityResolutionModule : IDiscoveryModule
{
    private readonly IResourceIdentityResolver _resolver;

    /// <summary>Колонка журнала процесса с исполнителем (соглашение CSV-ingestion).</summary>
    private const string ResourceAttribute = "resource";

    /// <summary>
    /// Ключи атрибутов с e-mail исполнителя (без учёта регистра).
    /// </summary>
    private static readonly HashSet<string> EmailAttributeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "email",
        "e-mail",
        "mail",
        "почта",
    };

    /// <summary>
    /// Ключи атрибутов с отображаемым именем исполнителя (без учёта регистра).
    /// </summary>
    private static readonly HashSet<string> DisplayNameAttributeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "displayname",
        "fullname",
        "name",
        "фио",
        "имя",
    };

    public ResourceIdentityResolutionModule(IResourceIdentityResolver resolver)
    {
        _resolver = resolver;
    }

    public string Name => "ResourceIdentityResolution";

    public string Purpose => "Резолв исполнителей event log (resource) в сотрудников ОШС";

    public IReadOnlyList<string> ReactsTo { get; } = ["EventLogUploaded"];

    public IReadOnlyList<string> Produces { get; } = [];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(
        Signal signal,
        DiscoveryContext context,
        CancellationToken cancellationToken)
    {
        // Both context entries are required. If either is missing, the method returns without
        // setting "identity.resourceMap", so later readers find no map.
        IReadOnlyList<EventTrace>? traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces");
        IngestionJobMetadata? metadata = context.Get<IngestionJobMetadata>("ingestion.jobMetadata");
        if (traces is null || traces.Count == 0 || metadata is null)
        {
            // Журнала или метаданных загрузки нет — резолвить нечего.
            return [];
        }

        // Values are collected first so the resolver receives each raw value once in a single
        // batch call.
        IReadOnlyCollection<RawResourceOccurrence> raw = CollectUniqueResources(traces);

        (string sourceType, string sourceId) = ResourceSourceScope.Resolve(metadata);
        // The resolver's result is stored as returned, without further filtering.
        IReadOnlyDictionary<string, string> map = await _resolver.ResolveBatchAsync(
            sourceType, sourceId, raw, cancellationToken);

        context.Set("identity.resourceMap", map);
        return [];
    }

    /// <summary>
    /// Уникальные значения исполнителя во всех трейсах с числом событий каждого
    /// и первыми найденными контактами.
    /// </summary>
    private static IReadOnlyCollection<RawResourceOccurrence> CollectUniqueResources(
        IReadOnlyList<EventTrace> traces)
    {
        // The comparer is ordinal, so "Ivanov" and "ivanov" are separate entries, and surrounding
        // whitespace is not trimmed.
        Dictionary<string, ResourceAccumulator> accumulators = new(StringComparer.Ordinal);

        foreach (EventTrace trace in traces)
        {
            foreach (ActivityEvent ev in trace.Events)
            {
                if (ev.Attributes is null
                    || !ev.Attributes.TryGetValue(ResourceAttribute, out string? resource)
                    || string.IsNullOrWhiteSpace(resource))
                {
                    continue;
                }

                if (!accumulators.TryGetValue(resource, out ResourceAccumulator accumulator))
                {
                    accumulator = new ResourceAccumulator();
                    accumulators[resource] = accumulator;
                }

                // Count is per event, not per trace: a resource on 3 events in each of 2 traces
                // gets 6.
                accumulator.Count++;

                // Attributes are scanned only while a contact is still missing. The email and the
                // name can therefore come from different events, and once both are found later
                // events are not scanned.
                if (accumulator.Email is null || accumulator.DisplayName is null)
                {
                    (string? email, string? displayName) = ExtractContacts(ev.Attributes);
                    accumulator.Email ??= email;
                    accumulator.DisplayName ??= displayName;
                }
            }
        }

        return accumulators
            .Select(pair => new RawResourceOccurrence(
                pair.Key, pair.Value.Count, pair.Value.Email, pair.Value.DisplayName))
            .ToList();
    }

    /// <summary>
    /// Извлечь контакты из атрибутов события. Ключи сравниваются регистронезависимо:
    /// колонки журналов приходят в разном регистре.
    /// </summary>
    private static (string? Email, string? DisplayName) ExtractContacts(
        IReadOnlyDictionary<string, string> attributes)
    {
        string? email = null;
        string? displayName = null;

        // Within one event, the first non-blank match for each contact wins, in the dictionary's
        // enumeration order.
        foreach ((string key, string value) in attributes)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (email is null && EmailAttributeKeys.Contains(key))
            {
                email = value;
            }
            else if (displayName is null && DisplayNameAttributeKeys.Contains(key))
            {
                displayName = value;
            }
        }

        return (email, displayName);
    }

    /// <summary>
    /// This is a class so that changes made through the reference from TryGetValue persist in the
    /// dictionary; a struct copy would lose them.
    /// </summary>
    private sealed class ResourceAccumulator
    {
        public long Count { get; set; }

        public string? Email { get; set; }

        public string? DisplayName { get; set; }
    }
}
