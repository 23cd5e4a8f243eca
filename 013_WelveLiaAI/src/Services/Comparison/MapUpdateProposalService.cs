/*
 * Compares a BPMN-derived map snapshot with a log snapshot of the same business process and turns
 * their diff into proposed edits that point at map nodes where possible. BuildAsync loads and
 * checks both snapshots and asks ComparisonDiffService for the diff. It then builds one lookup
 * from canonical activity name to map node references, and every edit it creates reads from that
 * lookup. Removed activities, added activities, added transitions and removed transitions are
 * turned into edits in that order. Nothing is written back to the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using System.Text.Json;

namespace WelveLia.AI.Services.Comparison;

/// <summary>
/// Строит предложения по обновлению карты процесса:
/// по diff карта-vs-лог выдаёт предложенные правки с BPMN-якорями для точечного применения.
/// Только предложения — карта не меняется.
/// </summary>
public sealed class MapUpdateProposalService
{
    /// <summary>
    /// Accepted source kinds for the log side; a log snapshot with any other kind is rejected in
    /// BuildAsync.
    /// </summary>
    private static readonly string[] LogSourceKinds = new string[]
    {
        "time-window",
        "separate-run"
    };

    private readonly AiDbContext dbContext;
    private readonly ComparisonDiffService diffService;
    private readonly ILogger<MapUpdateProposalService> logger;

    public MapUpdateProposalService(AiDbContext dbContext, ComparisonDiffService diffService, ILogger<MapUpdateProposalService> logger)
    {
        this.dbContext = dbContext;
        this.diffService = diffService;
        this.logger = logger;
    }

    /// <summary>
    /// Throws InvalidOperationException if either snapshot is missing, if the map snapshot is not
    /// "bpmn-derived", if the log kind is not listed in LogSourceKinds, or if the two snapshots
    /// belong to different business processes. The checks run in that order.
    /// </summary>
    public async Task<MapUpdateProposal> BuildAsync(Guid mapSnapshotId, Guid logSnapshotId, CancellationToken cancellationToken)
    {
        ProcessSnapshot processSnapshot = (await dbContext.ProcessSnapshots.FirstOrDefaultAsync(snapshot => snapshot.Id == mapSnapshotId, cancellationToken)) ?? throw new InvalidOperationException($"Снапшот {mapSnapshotId} не найден");
        ProcessSnapshot logSnapshot = await dbContext.ProcessSnapshots.FirstOrDefaultAsync(snapshot => snapshot.Id == logSnapshotId, cancellationToken) ?? throw new InvalidOperationException($"Снапшот {logSnapshotId} не найден");
        if (processSnapshot.SourceKind != "bpmn-derived")
        {
            throw new InvalidOperationException($"Снапшот {mapSnapshotId} не является BPMN-картой (SourceKind={processSnapshot.SourceKind})");
        }

        if (!MemoryExtensions.Contains(LogSourceKinds, logSnapshot.SourceKind))
        {
            throw new InvalidOperationException($"Снапшот {logSnapshotId} не является лог-снапшотом (SourceKind={logSnapshot.SourceKind})");
        }

        if (processSnapshot.BusinessProcessId != logSnapshot.BusinessProcessId)
        {
            throw new InvalidOperationException("Снапшоты принадлежат разным бизнес-процессам");
        }

        ComparisonDiff diff = await diffService.ComputeAsync(mapSnapshotId, logSnapshotId, cancellationToken);
        // Built once per call and shared by every edit below. When the map has no anchor JSON,
        // this lookup is empty and every edit comes out unanchored.
        IReadOnlyDictionary<string, IReadOnlyList<MapNodeRef>> anchorByCanonical = await BuildAnchorMapAsync(processSnapshot, cancellationToken);
        var edits = new List<ProposedEdit>();
        foreach (string removedActivity in diff.RemovedActivities)
        {
            // An activity with no anchors still gets an edit, with a null map id and an empty
            // reference list. Only its rationale text differs.
            IReadOnlyList<MapNodeRef> activityRefs = anchorByCanonical.GetValueOrDefault(removedActivity) ?? Array.Empty<MapNodeRef>();
            // The edit's map id is the MapId of the first anchored node, if there is one.
            edits.Add(new ProposedEdit(ProposedEditKind.RemoveActivity, removedActivity, null, (activityRefs.Count > 0) ? activityRefs[0].MapId : ((Guid?)null), activityRefs, (activityRefs.Count > 0) ? "Активность есть в карте, но не наблюдалась в логе за окно — возможно, устарела либо не использовалась в этот период." : "Активность отсутствует в реальности; узел карты не заякорен."));
        }

        foreach (string canonical in diff.AddedActivities)
        {
            // Neighbours are found only among edges that are new in the log, not among edges
            // already in the map.
            IEnumerable<string> predecessors = from edge in diff.AddedEdges
                                               where edge.TargetCanonical == canonical
                                               select edge.SourceCanonical;
            IEnumerable<string> successors = from edge in diff.AddedEdges
                                             where edge.SourceCanonical == canonical
                                             select edge.TargetCanonical;
            // Predecessors come before successors, so the first anchored predecessor wins.
            // Example: with added edges A→X and X→B where only B is anchored, X is placed next to
            // B. If no neighbour is anchored, FirstOrDefault yields the default tuple, whose Refs
            // is null.
            var anchoredNeighbour = (from neighbour in predecessors.Concat(successors)
                select (Neighbour: neighbour, Refs: anchorByCanonical.GetValueOrDefault(neighbour))).FirstOrDefault(pair => pair.Refs != null && pair.Refs.Count > 0);
            IReadOnlyList<MapNodeRef>? neighbourRefs = anchoredNeighbour.Refs;
            if (neighbourRefs != null && neighbourRefs.Count > 0)
            {
                edits.Add(new ProposedEdit(ProposedEditKind.AddActivity, canonical, anchoredNeighbour.Neighbour, neighbourRefs[0].MapId, neighbourRefs, "Активность наблюдается в реальности рядом с '" + anchoredNeighbour.Neighbour + "', но отсутствует в карте — добавить."));
            }
            else
            {
                // No neighbour and no map id are given, so the activity has to be placed by hand.
                edits.Add(new ProposedEdit(ProposedEditKind.AddActivity, canonical, null, null, Array.Empty<MapNodeRef>(), "Активность наблюдается в реальности, но её соседи также вне карты — разместить вручную."));
            }
        }

        foreach (CanonicalEdge added in diff.AddedEdges)
        {
            // Both endpoints' anchors are merged, so a transition is anchored if at least one end
            // is on the map.
            edits.Add(BuildTransitionEdit(ProposedEditKind.AddTransition, added, anchorByCanonical, "Переход наблюдается в реальности, но отсутствует в карте."));
        }

        foreach (CanonicalEdge removed in diff.RemovedEdges)
        {
            edits.Add(BuildTransitionEdit(ProposedEditKind.RemoveTransition, removed, anchorByCanonical, "Переход есть в карте, но не наблюдался в реальности."));
        }

        logger.LogInformation("MapUpdateProposal: карта {MapSnapshot} vs лог {LogSnapshot} — {EditCount} правок", mapSnapshotId, logSnapshotId, edits.Count);
        return new MapUpdateProposal(mapSnapshotId, logSnapshotId, edits);
    }

    /// <summary>
    /// Two sources are joined here. The snapshot's JSON maps source activity names to node
    /// references, and the process's "bpmn-node" activity mappings map those source names to
    /// canonical names. JSON entries with no mapping are dropped, and mappings with no JSON entry
    /// are skipped.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, IReadOnlyList<MapNodeRef>>> BuildAnchorMapAsync(ProcessSnapshot mapSnapshot, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(mapSnapshot.BpmnAnchorsJson))
        {
            logger.LogWarning("MapUpdateProposal: у снапшота {SnapshotId} нет BpmnAnchorsJson — правки не заякорены", mapSnapshot.Id);
            return new Dictionary<string, IReadOnlyList<MapNodeRef>>();
        }

        // Keys are matched with the dictionary's default comparer, which is case-sensitive. A null
        // deserialization result becomes an empty dictionary.
        Dictionary<string, List<MapNodeRef>> refsBySourceName = JsonSerializer.Deserialize<Dictionary<string, List<MapNodeRef>>>(mapSnapshot.BpmnAnchorsJson) ?? new Dictionary<string, List<MapNodeRef>>();
        var nameMappings = await (from mapping in dbContext.ActivityMappings
                                  where mapping.BusinessProcessId == mapSnapshot.BusinessProcessId && mapping.SourceKind == "bpmn-node"
                                  select mapping).Join(dbContext.CanonicalActivities, mapping => mapping.CanonicalActivityId, activity => activity.Id, (mapping, activity) => new { mapping.SourceActivityName, activity.CanonicalName }).ToListAsync(cancellationToken);
        var refsByCanonical = new Dictionary<string, List<MapNodeRef>>();
        foreach (var nameMapping in nameMappings)
        {
            if (refsBySourceName.TryGetValue(nameMapping.SourceActivityName, out var refs))
            {
                if (!refsByCanonical.TryGetValue(nameMapping.CanonicalName, out var bucket))
                {
                    // Several source names can map to one canonical name, so their references
                    // collect in one shared bucket.
                    refsByCanonical[nameMapping.CanonicalName] = (bucket = new List<MapNodeRef>());
                }

                bucket.AddRange(refs);
            }
        }

        // The buckets are exposed through the read-only list interface to match the return type.
        return refsByCanonical.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<MapNodeRef>)pair.Value);
    }

    /// <summary>
    /// Source references are added before target references. The map id therefore comes from the
    /// first source anchor if the source is anchored, and from the first target anchor otherwise.
    /// If neither end is anchored, the map id is null and the list is empty.
    /// </summary>
    private static ProposedEdit BuildTransitionEdit(ProposedEditKind kind, CanonicalEdge edge, IReadOnlyDictionary<string, IReadOnlyList<MapNodeRef>> anchorByCanonical, string rationale)
    {
        var refs = new List<MapNodeRef>();
        if (anchorByCanonical.TryGetValue(edge.SourceCanonical, out var sourceRefs))
        {
            refs.AddRange(sourceRefs);
        }

        if (anchorByCanonical.TryGetValue(edge.TargetCanonical, out var targetRefs))
        {
            refs.AddRange(targetRefs);
        }

        return new ProposedEdit(kind, edge.SourceCanonical, edge.TargetCanonical, (refs.Count > 0) ? refs[0].MapId : ((Guid?)null), refs, rationale);
    }
}
