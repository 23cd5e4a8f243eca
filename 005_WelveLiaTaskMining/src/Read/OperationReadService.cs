/*
 * Serves paged lists and single-operation details of mined operations, scoped to the run id that
 * the model store reports as the selected epoch. With no such run, the list is empty and details
 * are null. Both public methods build the same EF Core filter chain: run, then an optional single
 * department, then an optional allow-set. They project records through ToListItem. Details also
 * parses the operation's JSON variant sequences, turns the cluster ids found there into names,
 * gathers performers through the recorder name resolver, and pages the operation's occurrences by
 * start time.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.TaskMining.Read;

public class OperationReadService
{
    private readonly TaskMiningDbContext _context;
    private readonly RecorderNameResolver _nameResolver;
    private readonly ModelStore _modelStore;

    public OperationReadService(TaskMiningDbContext context, RecorderNameResolver nameResolver, ModelStore modelStore)
    {
        _context = context;
        _nameResolver = nameResolver;
        _modelStore = modelStore;
    }

    /// <summary>
    /// Returns one page plus the count of all matches before paging, so a caller can size its
    /// pager; skip and take go straight to Skip/Take.
    /// </summary>
    public async Task<PagedResultDto<OperationListItemDto>> GetListAsync(
        string department, int skip, int take, string search,
        string sortField, string sortDir,
        IReadOnlySet<string>? allowedDepartments = null,
        CancellationToken cancellationToken = default)
    {
        // Without a selected epoch run nothing is queried and an empty page with total 0 comes
        // back.
        var run = await CurrentEpochRunIdAsync(cancellationToken);
        if (run is null)
        {
            return new PagedResultDto<OperationListItemDto>(new List<OperationListItemDto>(), 0);
        }

        // A null result from Resolve means no single-department filter is added.
        var filter = DepartmentFilter.Resolve(department);

        var query = _context.Operations.Where(operation => operation.RunId == run.Value);
        if (filter is not null)
        {
            query = query.Where(operation => operation.Department == filter);
        }
        // A null allow-set means no restriction, while an empty set hides every row. Operations
        // with a null or empty department pass only if the set holds the literal token
        // NO_DEPARTMENT.
        if (allowedDepartments is not null)
        {
            query = query.Where(operation =>
                string.IsNullOrEmpty(operation.Department)
                    ? allowedDepartments.Contains("NO_DEPARTMENT")
                    : allowedDepartments.Contains(operation.Department));
        }

        // The trimmed term is matched as a substring of LlmName only, so unnamed operations never
        // match a non-blank search.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            query = query.Where(operation => operation.LlmName != null && operation.LlmName.Contains(term));
        }

        // Counted on the filtered query before ordering and paging, so the total covers every
        // page.
        var total = await query.CountAsync(cancellationToken);

        // LocalId breaks ties so rows with equal sort keys keep one order across requests;
        // otherwise a row could repeat or vanish between pages.
        var ordered = ApplyOrder(query, sortField, IsDescending(sortDir))
            .ThenBy(operation => operation.LocalId);

        var page = await ordered
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);

        var items = page.Select(ToListItem).ToList();

        return new PagedResultDto<OperationListItemDto>(items, total);
    }

    /// <summary>
    /// Returns null when no run is selected, or when the operation with this LocalId in that run is
    /// removed by the department filter or the allow-set. Skip and take page only the occurrence
    /// list.
    /// </summary>
    public async Task<OperationDetailsDto?> GetDetailsAsync(
        int localId, string department, int skip, int take,
        IReadOnlySet<string>? allowedDepartments = null,
        CancellationToken cancellationToken = default)
    {
        var run = await CurrentEpochRunIdAsync(cancellationToken);
        if (run is null)
        {
            return null;
        }

        var filter = DepartmentFilter.Resolve(department);

        var operationQuery = _context.Operations
            .Where(op => op.RunId == run.Value && op.LocalId == localId);
        if (filter is not null)
        {
            operationQuery = operationQuery.Where(op => op.Department == filter);
        }
        if (allowedDepartments is not null)
        {
            operationQuery = operationQuery.Where(op =>
                string.IsNullOrEmpty(op.Department)
                    ? allowedDepartments.Contains("NO_DEPARTMENT")
                    : allowedDepartments.Contains(op.Department));
        }

        var operation = await operationQuery.FirstOrDefaultAsync(cancellationToken);
        if (operation is null)
        {
            return null;
        }

        // Варианты — только этапы этой операции; департамент задаёт время исполнения, не набор вариантов.
        var variants = string.IsNullOrWhiteSpace(operation.VariantSequencesJson)
            ? new List<VariantRow>()
            : JsonConvert.DeserializeObject<List<VariantRow>>(operation.VariantSequencesJson) ?? new List<VariantRow>();

        // Gathers ids from the main sequence and every variant sequence, dropping non-numeric
        // entries and duplicates, so one cluster query serves every name needed below.
        var clusterIds = operation.Sequence
            .Concat(variants.SelectMany(row => row.sequence ?? new List<string>()))
            .Select(AsClusterId)
            .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .Distinct()
            .ToList();

        // Maps cluster LocalId to LlmName, limited to the current run.
        var clusterNames = await _context.Clusters
            .Where(cluster => cluster.RunId == run.Value && clusterIds.Contains(cluster.LocalId))
            .ToDictionaryAsync(cluster => cluster.LocalId, cluster => cluster.LlmName, cancellationToken);

        // Example: "7" whose cluster has a non-blank name yields that name; "7" without one yields
        // "Кластер 7"; non-numeric text yields "Кластер -1".
        string NameOrId(string? value)
        {
            var id = AsClusterId(value);
            return id is not null && clusterNames.TryGetValue(id.Value, out var name) && !string.IsNullOrWhiteSpace(name)
                ? name
                : $"Кластер {id ?? -1}";
        }

        // Keeps the sequence order and its repeats, with -1 as the id where an entry is not
        // numeric.
        var steps = operation.Sequence
            .Select(value => new OperationStepDto(AsClusterId(value) ?? -1, NameOrId(value)))
            .ToList();

        // Distinct clusters of the sequence and the variants, sorted by id; sequence 5,3,5 with a
        // variant 9 gives 3,5,9.
        var stepClusters = clusterIds
            .OrderBy(clusterId => clusterId)
            .Select(clusterId => new OperationStepDto(clusterId, NameOrId(clusterId.ToString())))
            .ToList();

        // A variant with a null sequence becomes an empty name list; its repetition_total passes
        // through unchanged.
        var variantDtos = variants
            .Select(row => new VariantSequenceDto(
                (row.sequence ?? new List<string>()).Select(NameOrId).ToList(),
                row.repetition_total))
            .ToList();

        // Trace ids linked to this operation. They feed the TraceTimes lookup, which keeps only
        // rows of the current run that have a recorder.
        var traceIds = await _context.OperationTraces
            .Where(link => link.OperationId == operation.Id)
            .Select(link => link.TraceId)
            .ToListAsync(cancellationToken);

        var occurrenceRows = await _context.TraceTimes
            .Where(trace => trace.RunId == run.Value && traceIds.Contains(trace.TraceId) && trace.RecorderId != null)
            .Select(trace => new { trace.RecorderId, trace.TraceId, trace.Department })
            .ToListAsync(cancellationToken);

        // Distinct recorder ids, so the resolver is called once for all performers.
        var recorderIds = occurrenceRows
            .Select(row => row.RecorderId!.Value)
            .Distinct()
            .ToList();

        // Пользователей считаем по всей операции (независимо от фильтра департамента),
        // чтобы список не «опустошался» под конкретным департаментом — как в Flutter.
        var names = await _nameResolver.ResolveAsync(recorderIds, cancellationToken);

        // Performers end up sorted by SessionsCount, largest first.
        var performers = occurrenceRows
            .GroupBy(row => row.RecorderId!.Value)
            .Select(group =>
            {
                // A recorder missing from the resolver result gets the Fallback label; only the
                // first tuple item is used as the display name.
                var label = names.TryGetValue(group.Key, out var info)
                    ? info
                    : (RecorderNameResolver.Fallback(group.Key), (string?)null);
                // Department is the first non-null one among that recorder's rows. SessionsCount
                // counts distinct trace ids, so repeated rows for one trace count once.
                var department = group.Select(item => item.Department).FirstOrDefault(value => value is not null);
                return new PerformerDto(
                    group.Key,
                    label.Item1,
                    department,
                    group.Select(item => item.TraceId).Distinct().Count());
            })
            .OrderByDescending(performer => performer.SessionsCount)
            .ToList();

        // Left as an unexecuted query so both the count and the page run in the database; the
        // total covers all occurrences, not only this page.
        var relevant = _context.TraceOperations
            .Where(record => record.RunId == run.Value && record.OperationId == operation.Id);

        var totalOccurrences = await relevant.CountAsync(cancellationToken);

        // Pages occurrences in StartTs order and fetches only the columns the DTO needs.
        var occurrences = await relevant
            .OrderBy(record => record.StartTs)
            .Skip(skip)
            .Take(take)
            .Select(record => new
            {
                TraceId = record.TraceId,
                OccurrenceIndex = record.OccurrenceIndex,
                StartTs = record.StartTs,
                EndTs = record.EndTs,
                DurationS = record.DurationS,
                App = record.App,
                Target = record.Target,
            })
            .ToListAsync(cancellationToken);

        var occurrenceDtos = occurrences
            .Select(row =>
            {
                // The stored times are treated as UTC whatever their kind before conversion;
                // 1970-01-01 00:01:00 gives 60.
                var startUnix = new DateTimeOffset(DateTime.SpecifyKind(row.StartTs, DateTimeKind.Utc)).ToUnixTimeSeconds();
                var endUnix = new DateTimeOffset(DateTime.SpecifyKind(row.EndTs, DateTimeKind.Utc)).ToUnixTimeSeconds();
                // A trace id that does not parse as int is reported as 0; the date passed below is
                // StartTs's calendar date as stored.
                var localId = int.TryParse(row.TraceId, out var parsed) ? parsed : 0;
                return new OperationOccurrenceDto(
                    localId,
                    row.OccurrenceIndex,
                    DateOnly.FromDateTime(row.StartTs),
                    startUnix,
                    endUnix,
                    row.DurationS,
                    row.App,
                    row.Target);
            })
            .ToList();

        var item = ToListItem(operation);
        return new OperationDetailsDto(
            item,
            steps,
            variantDtos,
            performers,
            occurrenceDtos,
            totalOccurrences,
            stepClusters);
    }

    /// <summary>
    /// Shape of one entry in VariantSequencesJson; property names mirror the JSON keys. An entry
    /// without repetition_total keeps 0.
    /// </summary>
    private sealed class VariantRow
    {
        public List<string>? sequence
        {
            get; set;
        }

        public int repetition_total
        {
            get; set;
        }
    }

    private async Task<int?> CurrentEpochRunIdAsync(CancellationToken cancellationToken)
    {
        return await _modelStore.GetSelectedEpochRunIdAsync(cancellationToken);
    }

    /// <summary>
    /// Only "asc", in any letter case, sorts ascending; null, empty or any other value sorts
    /// descending.
    /// </summary>
    private static bool IsDescending(string sortDir)
    {
        return !string.Equals(sortDir, "asc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a client sort field to its column. An unknown or null field falls back to
    /// AutomationPotential descending and ignores the direction flag.
    /// </summary>
    private static IOrderedQueryable<OperationRecord> ApplyOrder(IQueryable<OperationRecord> query, string sortField, bool descending)
    {
        return sortField switch
        {
            "name" => Order(query, operation => operation.LlmName, descending),
            "support" => Order(query, operation => operation.Support, descending),
            "supportRatio" => Order(query, operation => operation.SupportRatio, descending),
            "length" => Order(query, operation => operation.Length, descending),
            "variants" => Order(query, operation => operation.Variants, descending),
            "repetitionMax" => Order(query, operation => operation.RepetitionMax, descending),
            "repetitionTotal" => Order(query, operation => operation.RepetitionTotal, descending),
            "avgDurationS" => Order(query, operation => operation.AvgDurationS, descending),
            "totalDurationS" => Order(query, operation => operation.TotalDurationS, descending),
            "occurrenceCount" => Order(query, operation => operation.OccurrenceCount, descending),
            "automationPotential" => Order(query, operation => operation.AutomationPotential, descending),
            _ => query.OrderByDescending(operation => operation.AutomationPotential),
        };
    }

    /// <summary>
    /// Takes an expression rather than a delegate so the ordering stays on IQueryable and is
    /// translated into the database query.
    /// </summary>
    private static IOrderedQueryable<OperationRecord> Order<TKey>(
        IQueryable<OperationRecord> query,
        System.Linq.Expressions.Expression<Func<OperationRecord, TKey>> keySelector,
        bool descending)
    {
        return descending ? query.OrderByDescending(keySelector) : query.OrderBy(keySelector);
    }

    /// <summary>
    /// A missing LlmName becomes "Операция {LocalId}", for example "Операция 12"; the other fields
    /// pass through as they are.
    /// </summary>
    private static OperationListItemDto ToListItem(OperationRecord operation)
    {
        return new OperationListItemDto(
            operation.LocalId,
            operation.LlmName ?? $"Операция {operation.LocalId}",
            operation.LlmSummary,
            operation.AutomationPotential,
            operation.Support,
            operation.SupportRatio,
            operation.Length,
            operation.Variants,
            operation.RepetitionMax,
            operation.RepetitionTotal,
            operation.AvgDurationS,
            operation.TotalDurationS,
            operation.OccurrenceCount);
    }

    /// <summary>
    /// Parses a cluster id held as text; null or non-numeric input yields null instead of throwing.
    /// </summary>
    internal static int? AsClusterId(string? value)
    {
        return int.TryParse(value, out var id) ? id : (int?)null;
    }
}
