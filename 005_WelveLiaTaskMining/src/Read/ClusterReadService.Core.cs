/*
 * Serves the Clusters pane from the clusters of whichever epoch run the model store reports as
 * selected, and returns empty results or null when no run is selected. GetListAsync filters,
 * counts and pages clusters, GetKpiAsync aggregates counts and sums, and GetDetailsAsync pages one
 * cluster's event texts and lists the operations that refer to it. Curated names are loaded per
 * call from non-orphaned curation rows and take precedence over LLM names. The list and the
 * details both build their display rows through ToListItem, so the two views name clusters the
 * same way.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.TaskMining.Read;

/// <summary>
/// Read model for the Clusters pane: paged list of UI clusters with KPI aggregates and a detail projection of event texts.
/// </summary>
public class ClusterReadService
{
    private readonly TaskMiningDbContext _context;
    private readonly ModelStore _modelStore;

    public ClusterReadService(TaskMiningDbContext context, ModelStore modelStore)
    {
        _context = context;
        _modelStore = modelStore;
    }

    /// <summary>
    /// Each call resolves the run, then the curated names, filters, counts and only then pages.
    /// This order keeps the total independent of skip and take.
    /// </summary>
    public async Task<PagedResultDto<ClusterListItemDto>> GetListAsync(
        int skip, int take, string? search, string? sortField, string? sortDir, string? kind, CancellationToken cancellationToken)
    {
        var runId = await CurrentEpochRunIdAsync(cancellationToken);
        if (runId is null)
            return new PagedResultDto<ClusterListItemDto>([], 0);

        // Curated names are loaded before searching because a search may match a curated name even
        // when the LLM name is absent.
        var curatedNames = await LoadCuratedNamesAsync(runId.Value, cancellationToken);

        var query = _context.Clusters.Where(cluster => cluster.RunId == runId.Value);

        // A null result leaves the query unfiltered, so any kind other than mute or named returns
        // both sorts of cluster.
        var muteOnly = MuteFilter(kind);
        if (muteOnly is not null)
            query = query.Where(cluster => cluster.IsMute == muteOnly.Value);

        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // Curated matching runs in memory over the dictionary. Only the matching local ids go
            // into the query, where the list becomes a membership test against LocalId.
            var curatedMatchIds = curatedNames
                .Where(pair => pair.Value.Contains(term))
                .Select(pair => pair.Key)
                .ToList();
            query = query.Where(cluster =>
                (cluster.LlmName != null && cluster.LlmName.Contains(term)) ||
                curatedMatchIds.Contains(cluster.LocalId));
        }

        // Counted on the filtered query before ordering and paging, so total reflects every match
        // rather than the page size.
        var total = await query.CountAsync(cancellationToken);

        // LocalId is the final tie-breaker. It gives rows with equal sort keys a fixed order, so a
        // cluster does not shift between pages across requests.
        var clusters = await ApplyOrder(query, sortField, IsDescending(sortDir))
            .ThenBy(cluster => cluster.LocalId)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);

        var items = clusters.Select(cluster => ToListItem(cluster, curatedNames)).ToList();
        return new PagedResultDto<ClusterListItemDto>(items, total);
    }

    /// <summary>KPI aggregates for the clusters of the current epoch.</summary>
    public async Task<ClusterKpiDto> GetKpiAsync(CancellationToken cancellationToken)
    {
        var runId = await CurrentEpochRunIdAsync(cancellationToken);
        if (runId is null)
            return new ClusterKpiDto(0, 0, 0, 0);

        var visible = _context.Clusters.Where(cluster => cluster.RunId == runId.Value);
        var count = await visible.CountAsync(cancellationToken);
        // Size sums event occurrences and UniqueSize sums distinct texts. Both are summed over
        // every cluster of the run, regardless of mute state.
        var events = await visible.SumAsync(cluster => cluster.Size, cancellationToken);
        var unique = await visible.SumAsync(cluster => cluster.UniqueSize, cancellationToken);

        var curatedIds = await _context.ClusterNameCurations
            .Where(row => row.EpochRunId == runId.Value && !row.IsOrphaned && row.ClusterLocalId != null)
            .Select(row => row.ClusterLocalId!.Value)
            .ToListAsync(cancellationToken);
        // A cluster counts as named if it has an LLM name or a curated entry. One with both is
        // counted once because the count is taken over clusters.
        var named = await visible
            .Where(cluster => cluster.LlmName != null || curatedIds.Contains(cluster.LocalId))
            .CountAsync(cancellationToken);

        return new ClusterKpiDto(count, events, unique, named);
    }

    /// <summary>Detail projection: a single cluster's event-text page plus the operations whose sequences use it.</summary>
    public async Task<ClusterDetailsDto?> GetDetailsAsync(
        int localId, int skip, int take, string? search, CancellationToken cancellationToken)
    {
        var runId = await CurrentEpochRunIdAsync(cancellationToken);
        if (runId is null)
            return null;

        var curatedNames = await LoadCuratedNamesAsync(runId.Value, cancellationToken);

        // Returns null both when no run is selected and when the local id is absent from the
        // selected run. The caller cannot tell these two cases apart.
        var cluster = await _context.Clusters.FirstOrDefaultAsync(
            item => item.RunId == runId.Value && item.LocalId == localId, cancellationToken);
        if (cluster is null)
            return null;

        var texts = _context.ClusterEventTexts.Where(text =>
            text.RunId == runId.Value && text.ClusterLocalId == localId);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            texts = texts.Where(text => text.Text.Contains(term));
        }

        var totalTexts = await texts.CountAsync(cancellationToken);
        // Texts are ordered by occurrence count, most frequent first, with Id as the tie-breaker
        // so paging stays stable.
        var pageTexts = await texts
            .OrderByDescending(text => text.Count)
            .ThenBy(text => text.Id)
            .Skip(skip)
            .Take(take)
            .Select(text => new ClusterEventTextItemDto(text.Text, text.Count))
            .ToListAsync(cancellationToken);

        // Operation sequences are matched against the cluster id as text, so the id is formatted
        // once here.
        var localIdToken = localId.ToString();
        // Every operation of the run is loaded, but only the projected columns. The sequence test
        // then runs in memory rather than in the database.
        var operationRows = await _context.Operations
            .Where(operation => operation.RunId == runId.Value)
            .Select(operation => new { operation.LocalId, operation.LlmName, operation.Sequence, operation.Support, operation.AutomationPotential })
            .ToListAsync(cancellationToken);
        // Using operations are ordered by descending support and then by LocalId. An operation
        // without an LLM name gets a localized label built from its local id.
        var usage = operationRows
            .Where(operation => operation.Sequence.Contains(localIdToken))
            .OrderByDescending(operation => operation.Support)
            .ThenBy(operation => operation.LocalId)
            .Select(operation => new ClusterUsageDto(
                operation.LocalId,
                string.IsNullOrWhiteSpace(operation.LlmName) ? $"Операция {operation.LocalId}" : operation.LlmName!,
                operation.Support,
                operation.AutomationPotential))
            .ToList();

        return new ClusterDetailsDto(
            ToListItem(cluster, curatedNames),
            new PagedResultDto<ClusterEventTextItemDto>(pageTexts, totalTexts),
            usage);
    }

    private async Task<int?> CurrentEpochRunIdAsync(CancellationToken cancellationToken)
        => await _modelStore.GetSelectedEpochRunIdAsync(cancellationToken);

    /// <summary>
    /// For example, " Mute " trims and lowercases to "mute" and yields true, "named" yields false,
    /// and null or any other text yields null.
    /// </summary>
    private static bool? MuteFilter(string? kind)
        => kind?.Trim().ToLowerInvariant() switch
        {
            "mute" => true,
            "named" => false,
            _ => null
        };

    /// <summary>
    /// Only "asc", in any letter case, sorts ascending. Null, empty or any other value sorts
    /// descending.
    /// </summary>
    private static bool IsDescending(string? sortDir)
        => !string.Equals(sortDir, "asc", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unknown or null sort fields fall back to a fixed order that ignores descending. Non-mute
    /// clusters come first, because false sorts before true, then larger Size. Field names are
    /// matched case-sensitively.
    /// </summary>
    private static IOrderedQueryable<ClusterRecord> ApplyOrder(IQueryable<ClusterRecord> query, string? sortField, bool descending)
        => sortField switch
        {
            "name" => Order(query, cluster => cluster.LlmName, descending),
            "size" => Order(query, cluster => cluster.Size, descending),
            "uniqueSize" => Order(query, cluster => cluster.UniqueSize, descending),
            _ => query.OrderBy(cluster => cluster.IsMute).ThenByDescending(cluster => cluster.Size)
        };

    /// <summary>
    /// Shared helper so each sortable column needs one key selector for both directions.
    /// </summary>
    private static IOrderedQueryable<ClusterRecord> Order<TKey>(
        IQueryable<ClusterRecord> query,
        System.Linq.Expressions.Expression<Func<ClusterRecord, TKey>> keySelector,
        bool descending)
        => descending ? query.OrderByDescending(keySelector) : query.OrderBy(keySelector);

    /// <summary>
    /// Keyed by cluster local id. ToDictionaryAsync throws if two non-orphaned rows of the run
    /// share a local id.
    /// </summary>
    private async Task<Dictionary<int, string>> LoadCuratedNamesAsync(int runId, CancellationToken cancellationToken)
        => await _context.ClusterNameCurations
            .Where(row => row.EpochRunId == runId && !row.IsOrphaned && row.ClusterLocalId != null)
            .ToDictionaryAsync(row => row.ClusterLocalId!.Value, row => row.Name, cancellationToken);

    /// <summary>
    /// Display name precedence is curated name, then LLM name, then a localized fallback. The
    /// fallback label differs for mute clusters and always includes the local id.
    /// </summary>
    private ClusterListItemDto ToListItem(ClusterRecord cluster, IReadOnlyDictionary<int, string> curatedNames)
    {
        var fallbackName = cluster.IsMute ? $"Служебные действия {cluster.LocalId}" : $"Кластер {cluster.LocalId}";
        var displayName = curatedNames.TryGetValue(cluster.LocalId, out var curated) ? curated : cluster.LlmName ?? fallbackName;
        return new ClusterListItemDto(cluster.LocalId, displayName, cluster.Size, cluster.UniqueSize, cluster.SampleEventTexts, cluster.IsMute);
    }
}
