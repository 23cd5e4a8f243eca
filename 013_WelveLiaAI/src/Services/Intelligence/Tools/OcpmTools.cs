/*
 * Exposes seven async methods as AI function tools that read object-centric process-mining
 * aggregates and render them as plain-text reports. Each tool logs its call and builds a scope
 * from the optional source system and object type. It then queries the aggregate reader, and
 * GetObjectLifecycle also queries the database context. An empty result returns a fixed message;
 * otherwise rows go through AppendRows, which caps each list, and time spans go through
 * FormatDuration. Every query is keyed by CurrentBusinessProcessId, so that property must be
 * assigned before any tool is invoked.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.AI;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Ocpm;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Models.Ocpm;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence.Tools;

/// <summary>
/// OCPM-тулсы с явной поддержкой multi-source.
/// Все тулсы принимают необязательный <c>sourceSystem</c> для фильтра по одной source-системе.
/// </summary>
public sealed class OcpmTools
{
    /// <summary>
    /// Upper bound on the lines AppendRows writes per list; rows beyond it are only counted and
    /// summarised in one trailing line.
    /// </summary>
    private const int MaxListedRows = 100;
    private readonly IOcpmAggregateReader aggregateReader;
    /// <summary>
    /// Used only by GetObjectLifecycle, to look up the configured state attribute of an object
    /// type.
    /// </summary>
    private readonly AiDbContext dbContext;
    private readonly ILogger<OcpmTools> logger;

    public OcpmTools(
        IOcpmAggregateReader aggregateReader,
        AiDbContext dbContext,
        ILogger<OcpmTools> logger)
    {
        this.aggregateReader = aggregateReader;
        this.dbContext = dbContext;
        this.logger = logger;
    }

    /// <summary>
    /// Read at each tool call rather than captured at construction, so reassigning it retargets
    /// every later call on this instance. QueryObjects passes it straight to the reader; the other
    /// tools get it through Scope.
    /// </summary>
    public Guid CurrentBusinessProcessId { get; set; }

    /// <summary>
    /// Lazily yields one function per public tool method, seven in all; AIFunctionFactory.Create
    /// takes the tool and parameter descriptions from the Description attributes. Each enumeration
    /// creates fresh function objects bound to this instance.
    /// </summary>
    public IEnumerable<AITool> AsAITools()
    {
        yield return AIFunctionFactory.Create(GetObjectTypes);
        yield return AIFunctionFactory.Create(GetOcDfg);
        yield return AIFunctionFactory.Create(GetPerspective);
        yield return AIFunctionFactory.Create(GetObjectLifecycle);
        yield return AIFunctionFactory.Create(GetObjectInteractions);
        yield return AIFunctionFactory.Create(QueryObjects);
        yield return AIFunctionFactory.Create(CompareObjectTypes);
    }

    [Description("List object types in the OCEL store with instance counts per source system. P3: вывод формата 'Customer (SAP): 320, Customer (Salesforce): 45' если объекты разных source-систем. Используй sourceSystem для фильтра по одной системе.")]
    public async Task<string> GetObjectTypes(
        [Description("P3: optional filter by source system, e.g. 'SAP'. If omitted, types from all sources are shown grouped by (type, source).")]
        string? sourceSystem = null,
        CancellationToken cancellationToken = default)
    {
        this.logger.LogInformation("GetObjectTypes вызван для проекта {ProjectId}, sourceSystem={SourceSystem}", this.CurrentBusinessProcessId, sourceSystem);

        // An empty summary list gets a different message depending on whether a source filter was
        // given.
        var summaries = await this.aggregateReader.GetObjectTypeSummariesAsync(Scope(sourceSystem), cancellationToken);
        if (summaries.Count == 0)
        {
            return string.IsNullOrWhiteSpace(sourceSystem)
                ? "В проекте нет объектов. Запустите Discovery для загрузки данных."
                : $"В проекте нет событий для source-системы '{sourceSystem}'.";
        }

        // Flattens each summary's per-source dictionary into one row per (type, source) pair. For
        // example, Customer with SAP:320 and Salesforce:45 becomes two rows. Rows are ordered by
        // type, then by source.
        var flat = summaries
            .SelectMany(summary => summary.ObjectCountBySource.Select(kvp =>
                new { ObjectType = summary.ObjectType, Source = kvp.Key, Count = kvp.Value }))
            .OrderBy(item => item.ObjectType)
            .ThenBy(item => item.Source)
            .ToList();

        // Reached when summaries exist but every per-source dictionary is empty.
        if (flat.Count == 0)
        {
            return "В проекте нет связей объектов.";
        }

        var builder = new StringBuilder();
        // The header reports the row count as groups and the distinct source count separately, so
        // 2 types over 2 sources can show 4 groups and 2 sources.
        var distinctSources = flat.Select(item => item.Source).Distinct().ToList();
        builder.AppendLine($"Типы объектов ({flat.Count} групп, {distinctSources.Count} source-систем):");
        foreach (var item in flat)
        {
            builder.AppendLine($"  - {item.ObjectType} ({item.Source}): {item.Count} экземпляров");
        }

        // The hint about the sourceSystem parameter is appended only when rows come from more than
        // one source.
        if (distinctSources.Count > 1)
        {
            builder.AppendLine();
            builder.AppendLine("**Multi-source detected**. Используй sourceSystem параметр в GetOcDfg / GetPerspective для perspective по одной системе.");
        }

        return builder.ToString();
    }

    [Description("Get the Object-Centric Directly-Follows Graph (OC-DFG). Shows activities, transitions, and frequencies broken down by object type. Optionally filter by a single object type and/or source system.")]
    public async Task<string> GetOcDfg(
        [Description("Filter by object type (optional). Leave empty for full OC-DFG.")]
        string? objectType = null,
        [Description("P3: filter by source system (optional, e.g. 'SAP'). Leave empty for union of all sources.")]
        string? sourceSystem = null,
        CancellationToken cancellationToken = default)
    {
        this.logger.LogInformation("GetOcDfg вызван для проекта {ProjectId}, objectType={ObjectType}, sourceSystem={SourceSystem}", this.CurrentBusinessProcessId, objectType, sourceSystem);

        // The scope narrows by object type and source together; a blank argument adds no filter
        // for that dimension.
        var ocDfg = await this.aggregateReader.GetOcDfgAsync(Scope(sourceSystem, objectType), cancellationToken);
        if (ocDfg.Nodes.Count == 0)
        {
            // The message depends only on objectType, so an unmatched source filter with no type
            // gives the generic no-events text.
            return string.IsNullOrEmpty(objectType)
                ? "Нет событий в проекте. Запустите Discovery для загрузки данных."
                : $"Тип объекта \"{objectType}\" не найден или не имеет событий.";
        }

        var builder = new StringBuilder();
        var scopeLabel = string.IsNullOrEmpty(objectType) ? "все типы" : objectType;
        var sourceLabel = string.IsNullOrEmpty(sourceSystem) ? "все source" : $"source={sourceSystem}";
        builder.AppendLine($"OC-DFG ({scopeLabel}, {sourceLabel}):");

        builder.AppendLine($"\nУзлы ({ocDfg.Nodes.Count}):");
        // Nodes are ranked by their frequency summed over all object types. For example, Order:5
        // and Item:12 ranks as 17 and prints "17 раз [Order:5, Item:12]".
        AppendRows(
            builder,
            ocDfg.Nodes.OrderByDescending(node => node.FrequencyByType.Values.Sum()),
            node =>
            {
                var types = string.Join(", ", node.FrequencyByType.Select(kvp => $"{kvp.Key}:{kvp.Value}"));
                return $"  - {node.Activity}: {node.FrequencyByType.Values.Sum()} раз [{types}]";
            });

        builder.AppendLine($"\nПереходы ({ocDfg.Edges.Count}):");
        // Edges are per object type, so the same activity pair can appear once for each type that
        // traverses it.
        AppendRows(
            builder,
            ocDfg.Edges.OrderByDescending(edge => edge.Frequency),
            edge => $"  - {edge.Source} -> {edge.Target} [{edge.ObjectType}]: {edge.Frequency} раз, avg={FormatDuration(edge.AvgDuration)}");

        return builder.ToString();
    }

    [Description("Get a standard DFG (Directly-Follows Graph) for a single object type perspective. Use GetObjectTypes first to see available types. P3: optional sourceSystem filter.")]
    public async Task<string> GetPerspective(
        [Description("Object type name (required)")] string objectType,
        [Description("P3: optional filter by source system (e.g. 'SAP'). Limits perspective to events from this source.")]
        string? sourceSystem = null,
        CancellationToken cancellationToken = default)
    {
        this.logger.LogInformation("GetPerspective вызван для проекта {ProjectId}, objectType={ObjectType}, sourceSystem={SourceSystem}", this.CurrentBusinessProcessId, objectType, sourceSystem);

        // Fetches the OC-DFG already narrowed to this type, then projects it; no nodes means the
        // type is reported as not found, whatever the source filter.
        var ocDfg = await this.aggregateReader.GetOcDfgAsync(Scope(sourceSystem, objectType), cancellationToken);
        if (ocDfg.Nodes.Count == 0)
        {
            return $"Тип объекта \"{objectType}\" не найден.";
        }

        // OcDfgProjection.ToPerspective yields the single-type DFG and object count printed below.
        var perspective = OcDfgProjection.ToPerspective(ocDfg, objectType);
        var dfg = perspective.Dfg;
        var builder = new StringBuilder();
        builder.AppendLine($"DFG для перспективы \"{objectType}\" ({perspective.ObjectCount} объектов):");
        builder.AppendLine($"\nУзлы ({dfg.Nodes.Count}):");
        AppendRows(builder, dfg.Nodes.OrderByDescending(node => node.Frequency), node => $"  - {node.ActivityName}: {node.Frequency} раз");
        builder.AppendLine($"\nПереходы ({dfg.Edges.Count}):");
        AppendRows(builder, dfg.Edges.OrderByDescending(edge => edge.Frequency), edge => $"  - {edge.Source} -> {edge.Target}: {edge.Frequency} раз, avg={FormatDuration(edge.AvgDuration)}");
        return builder.ToString();
    }

    [Description("Get the state diagram and sojourn times for an object type. Shows states, transitions between them, time spent in each state, and current distribution. P3: optional sourceSystem filter.")]
    public async Task<string> GetObjectLifecycle(
        [Description("Object type name (required)")] string objectType,
        [Description("P3: optional filter by source system (e.g. 'SAP').")]
        string? sourceSystem = null,
        CancellationToken cancellationToken = default)
    {
        this.logger.LogInformation("GetObjectLifecycle вызван для проекта {ProjectId}, objectType={ObjectType}, sourceSystem={SourceSystem}", this.CurrentBusinessProcessId, objectType, sourceSystem);

        // Looks up the non-null state attribute configured for this type in the current business
        // process; FirstOrDefaultAsync yields null when there is none.
        var stateAttribute = await this.dbContext.ObjectTypeDefinitions
            .Where(definition => definition.BusinessProcessId == this.CurrentBusinessProcessId
                && definition.TypeName == objectType
                && definition.StateAttribute != null)
            .Select(definition => definition.StateAttribute)
            .FirstOrDefaultAsync(cancellationToken);

        // A null or empty attribute yields an empty map, so the reader receives no state attribute
        // for the type.
        var stateAttributesByType = !string.IsNullOrEmpty(stateAttribute)
            ? new Dictionary<string, string> { [objectType] = stateAttribute }
            : new Dictionary<string, string>();

        var lifecycles = await this.aggregateReader.GetObjectLifecyclesAsync(
            Scope(sourceSystem, objectType),
            stateAttributesByType,
            cancellationToken);
        // The lifecycle is chosen by exact type name; no match means the type is reported as not
        // found.
        var lifecycle = lifecycles.FirstOrDefault(model => model.ObjectType == objectType);
        if (lifecycle == null)
        {
            return $"Тип объекта \"{objectType}\" не найден.";
        }

        // The object total is the sum of the current distribution. For example, Open:3 and
        // Closed:7 gives 10 objects.
        var totalObjects = lifecycle.CurrentStateDistribution.Values.Sum();
        var builder = new StringBuilder();
        builder.AppendLine($"Жизненный цикл \"{objectType}\" ({totalObjects} объектов):");

        builder.AppendLine($"\nСостояния ({lifecycle.States.Count}):");
        AppendRows(
            builder,
            lifecycle.States.OrderByDescending(state => state.ObjectCount),
            state => $"  - {state.Name}: {state.ObjectCount} раз, avg sojourn={FormatDuration(state.AvgSojournTime)}, " +
                     $"median={FormatDuration(state.MedianSojournTime)}");

        builder.AppendLine($"\nПереходы ({lifecycle.Transitions.Count}):");
        AppendRows(
            builder,
            lifecycle.Transitions.OrderByDescending(transition => transition.Frequency),
            transition => $"  - {transition.FromState} -> {transition.ToState}: {transition.Frequency} раз, avg={FormatDuration(transition.AvgTransitionTime)}");

        builder.AppendLine("\nТекущее распределение:");
        AppendRows(
            builder,
            lifecycle.CurrentStateDistribution.OrderByDescending(kvp => kvp.Value),
            kvp => $"  - {kvp.Key}: {kvp.Value} объектов");

        return builder.ToString();
    }

    [Description("Get the co-occurrence matrix between object types. Shows how different object types interact via shared events and explicit relations. P3: optional sourceSystem filter — co-occurrence только в событиях из этого source.")]
    public async Task<string> GetObjectInteractions(
        [Description("P3: optional filter by source system (e.g. 'SAP').")]
        string? sourceSystem = null,
        CancellationToken cancellationToken = default)
    {
        this.logger.LogInformation("GetObjectInteractions вызван для проекта {ProjectId}, sourceSystem={SourceSystem}", this.CurrentBusinessProcessId, sourceSystem);

        var interactions = await this.aggregateReader.GetObjectInteractionsAsync(Scope(sourceSystem), cancellationToken);
        // Returns the fallback only when both collections are empty; otherwise each non-empty
        // section is written independently.
        if (interactions.Relations.Count == 0 && interactions.SharedEvents.Count == 0)
        {
            return "Нет данных о взаимодействиях между типами объектов.";
        }

        var builder = new StringBuilder();
        if (interactions.SharedEvents.Count > 0)
        {
            builder.AppendLine($"Co-occurrence матрица (общие события, {interactions.SharedEvents.Count} пар):");
            // Pairs are printed in the order the reader returns them, without re-sorting here.
            AppendRows(builder, interactions.SharedEvents, pair => $"  - {pair.TypeA} <-> {pair.TypeB}: {pair.Count} общих событий");
        }

        if (interactions.Relations.Count > 0)
        {
            // The leading newline is written even when the shared-events section is absent, so
            // output can begin with a blank line.
            builder.AppendLine($"\nЯвные связи ({interactions.Relations.Count} пар):");
            AppendRows(builder, interactions.Relations, pair => $"  - {pair.TypeA} -> {pair.TypeB}: {pair.Count} связей");
        }

        return builder.ToString();
    }

    [Description("Get the chronological event history of a specific object. Shows all events that this object participated in.")]
    public async Task<string> QueryObjects(
        [Description("Object ID (required)")] string objectId,
        [Description("Object type (required)")] string objectType,
        CancellationToken cancellationToken = default)
    {
        this.logger.LogInformation("QueryObjects вызван для проекта {ProjectId}, objectId={ObjectId}, objectType={ObjectType}", this.CurrentBusinessProcessId, objectId, objectType);

        // This tool takes no source filter and does not use Scope; the reader gets the business
        // process id, type and object id directly.
        var events = await this.aggregateReader.GetObjectHistoryAsync(this.CurrentBusinessProcessId, objectType, objectId, cancellationToken);
        if (events.Count == 0)
        {
            return $"Объект \"{objectId}\" типа \"{objectType}\" не найден или не имеет событий.";
        }

        var builder = new StringBuilder();
        builder.AppendLine($"История объекта \"{objectId}\" ({objectType}), {events.Count} событий:");

        // Numbering comes from the Select index plus one, so lines read 1..n; at most the first
        // 100 are written.
        AppendRows(
            builder,
            events.Select((ocelEvent, eventIdx) => new { ocelEvent, number = eventIdx + 1 }),
            numbered =>
            {
                // The duration suffix is omitted entirely when the event has no DurationSeconds
                // value.
                var durationLabel = numbered.ocelEvent.DurationSeconds.HasValue
                    ? $", длительность={numbered.ocelEvent.DurationSeconds}с"
                    : string.Empty;
                return $"  {numbered.number}. [{numbered.ocelEvent.Timestamp:yyyy-MM-dd HH:mm:ss}] {numbered.ocelEvent.Activity} " +
                       $"(source={numbered.ocelEvent.SourceSystem}{durationLabel})";
            });

        // The span is the last list item's timestamp minus the first's, taken in the order the
        // reader returned them. A single event gives zero, printed as "0мин".
        var totalDuration = events[^1].Timestamp - events[0].Timestamp;
        builder.AppendLine($"\nОбщий период: {FormatDuration(totalDuration)}");

        return builder.ToString();
    }

    [Description("Compare the DFG perspectives of two object types. Shows differences in edge frequencies and unique activities/transitions. P3: support cross-source comparison — указывай sourceSystem1 и sourceSystem2 раздельно (например, Customer/SAP vs Customer/Salesforce). Если оба null — сравниваются union-perspectives.")]
    public async Task<string> CompareObjectTypes(
        [Description("First object type")] string objectType1,
        [Description("Second object type")] string objectType2,
        [Description("P3: optional source system filter for first type (cross-system comparison)")] string? sourceSystem1 = null,
        [Description("P3: optional source system filter for second type (cross-system comparison)")] string? sourceSystem2 = null,
        CancellationToken cancellationToken = default)
    {
        this.logger.LogInformation("CompareObjectTypes вызван для проекта {ProjectId}, type1={Type1}/{Source1}, type2={Type2}/{Source2}", this.CurrentBusinessProcessId, objectType1, sourceSystem1, objectType2, sourceSystem2);

        // Each side is fetched with its own type and source filter, which allows the same type to
        // be compared across two sources.
        var perspective1 = await EdgeFrequenciesAsync(objectType1, sourceSystem1, cancellationToken);
        var perspective2 = await EdgeFrequenciesAsync(objectType2, sourceSystem2, cancellationToken);

        // The label shows the source whenever it is non-null. An empty string therefore prints as
        // "Customer/" even though Scope treats it as no filter.
        var label1 = sourceSystem1 == null ? objectType1 : $"{objectType1}/{sourceSystem1}";
        var label2 = sourceSystem2 == null ? objectType2 : $"{objectType2}/{sourceSystem2}";

        // The first side is checked first, so when both are empty only the first label is
        // reported.
        if (perspective1.Count == 0)
        {
            return $"Тип объекта \"{label1}\" не найден или не имеет переходов.";
        }

        if (perspective2.Count == 0)
        {
            return $"Тип объекта \"{label2}\" не найден или не имеет переходов.";
        }

        // Keys are (Source, Target) activity pairs. These three lists partition the union of both
        // key sets into first-only, second-only and common.
        var onlyIn1 = perspective1.Keys.Where(key => !perspective2.ContainsKey(key)).ToList();
        var onlyIn2 = perspective2.Keys.Where(key => !perspective1.ContainsKey(key)).ToList();
        var common = perspective1.Keys.Where(perspective2.ContainsKey).ToList();

        var builder = new StringBuilder();
        builder.AppendLine($"Сравнение перспектив: \"{label1}\" vs \"{label2}\":");

        builder.AppendLine($"\nОбщие переходы ({common.Count}):");
        // Common pairs are ranked by combined frequency. The delta is first minus second: 10 and 4
        // prints "(+6)", 4 and 10 prints "(-6)", and equal counts print "(0)".
        AppendRows(
            builder,
            common.OrderByDescending(edgeKey => perspective1[edgeKey] + perspective2[edgeKey]),
            key =>
            {
                var frequency1 = perspective1[key];
                var frequency2 = perspective2[key];
                var delta = frequency1 - frequency2;
                var deltaPrefix = delta > 0 ? "+" : "";
                return $"  - {key.Source} -> {key.Target}: {label1}={frequency1}, {label2}={frequency2} ({deltaPrefix}{delta})";
            });

        if (onlyIn1.Count > 0)
        {
            builder.AppendLine($"\nТолько в \"{label1}\" ({onlyIn1.Count}):");
            AppendRows(builder, onlyIn1.OrderByDescending(key => perspective1[key]), key => $"  - {key.Source} -> {key.Target}: {perspective1[key]} раз");
        }

        if (onlyIn2.Count > 0)
        {
            builder.AppendLine($"\nТолько в \"{label2}\" ({onlyIn2.Count}):");
            AppendRows(builder, onlyIn2.OrderByDescending(key => perspective2[key]), key => $"  - {key.Source} -> {key.Target}: {perspective2[key]} раз");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Picks the largest unit that reaches at least 1. For example, 36 hours gives "1.5д", 90
    /// minutes gives "1.5ч", and 45 seconds rounds with F0 to "1мин". Negative spans fall through
    /// to minutes.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalDays >= 1)
        {
            // Invariant culture keeps the decimal point as '.' regardless of the server's culture.
            return string.Format(CultureInfo.InvariantCulture, "{0:F1}д", duration.TotalDays);
        }

        if (duration.TotalHours >= 1)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:F1}ч", duration.TotalHours);
        }

        return string.Format(CultureInfo.InvariantCulture, "{0:F0}мин", duration.TotalMinutes);
    }

    /// <summary>
    /// Enumerates the whole sequence even past the cap, so callers must sort before passing rows
    /// in; formatRow runs only for shown rows. For example, 130 rows write 100 lines plus "… и ещё
    /// 30".
    /// </summary>
    private static void AppendRows<TRow>(
        StringBuilder builder,
        IEnumerable<TRow> rows,
        Func<TRow, string> formatRow)
    {
        var shown = 0;
        var hidden = 0;
        foreach (var row in rows)
        {
            if (shown < MaxListedRows)
            {
                builder.AppendLine(formatRow(row));
                shown++;
            }
            else
            {
                hidden++;
            }
        }

        if (hidden > 0)
        {
            builder.AppendLine($"  … и ещё {hidden} (показаны первые {MaxListedRows})");
        }
    }

    /// <summary>
    /// Converts blank or whitespace arguments to null arrays and non-blank ones to single-element
    /// arrays. The tool descriptions present a null filter as covering all sources or types.
    /// </summary>
    private OcelAggregateScope Scope(string? sourceSystem, string? objectType = null)
    {
        return new OcelAggregateScope
        {
            BusinessProcessId = this.CurrentBusinessProcessId,
            SourceSystems = string.IsNullOrWhiteSpace(sourceSystem) ? null : new[] { sourceSystem },
            ObjectTypes = string.IsNullOrWhiteSpace(objectType) ? null : new[] { objectType }
        };
    }

    /// <summary>
    /// Builds the edge-frequency map CompareObjectTypes diffs. Edges are filtered to the requested
    /// type because OC-DFG edges carry their own ObjectType. Each (Source, Target) pair must occur
    /// once for that type, since ToDictionary throws on a repeated key.
    /// </summary>
    private async Task<Dictionary<(string Source, string Target), int>> EdgeFrequenciesAsync(
        string objectType,
        string? sourceSystem,
        CancellationToken cancellationToken)
    {
        var ocDfg = await this.aggregateReader.GetOcDfgAsync(Scope(sourceSystem, objectType), cancellationToken);
        return ocDfg.Edges
            .Where(edge => edge.ObjectType == objectType)
            .ToDictionary(edge => (edge.Source, edge.Target), edge => edge.Frequency);
    }
}
