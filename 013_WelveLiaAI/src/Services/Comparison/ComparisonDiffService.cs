/*
 * Compares two stored process snapshots after renaming their activities to canonical names.
 * ComputeAsync loads both snapshots and builds one name map from the baseline's business process.
 * It reads each snapshot's directly-follows graph from JSON and sums node and edge frequencies
 * under the canonical names, so source names that share a canonical name merge into one entry. It
 * then set-compares the two aggregates into added, removed and frequency-shifted activities and
 * edges. The map builder and CanonicalizeDfg are public too, so callers can canonicalize snapshots
 * without computing a diff.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Comparison;

public sealed class ComparisonDiffService
{
    private readonly AiDbContext dbContext;
    private readonly Microsoft.Extensions.Logging.ILogger<ComparisonDiffService> logger;

    public ComparisonDiffService(
        AiDbContext dbContext,
        Microsoft.Extensions.Logging.ILogger<ComparisonDiffService> logger)
    {
        this.dbContext = dbContext;
        this.logger = logger;
    }

    public async Task<ComparisonDiff> ComputeAsync(
        Guid baselineSnapshotId,
        Guid candidateSnapshotId,
        CancellationToken cancellationToken)
    {
        // A missing snapshot on either side throws InvalidOperationException before any comparison
        // starts.
        var baseline = await dbContext.ProcessSnapshots
            .FirstOrDefaultAsync(snapshot => snapshot.Id == baselineSnapshotId, cancellationToken)
            ?? throw new InvalidOperationException($"Снапшот {baselineSnapshotId} не найден");

        var candidate = await dbContext.ProcessSnapshots
            .FirstOrDefaultAsync(snapshot => snapshot.Id == candidateSnapshotId, cancellationToken)
            ?? throw new InvalidOperationException($"Снапшот {candidateSnapshotId} не найден");

        // The map comes only from the baseline's BusinessProcessId and is applied to both graphs,
        // so both sides are compared under one vocabulary.
        var canonicalByName = await GetBusinessProcessCanonicalMapAsync(baseline.BusinessProcessId, cancellationToken);
        var baselineCanonicalDfg = CanonicalizeDfg(baseline, canonicalByName);
        var candidateCanonicalDfg = CanonicalizeDfg(candidate, canonicalByName);

        var baselineNodes = baselineCanonicalDfg.NodeFrequencies;
        var candidateNodes = candidateCanonicalDfg.NodeFrequencies;

        // Sorted by name so the lists come out in a stable order.
        var addedActivities = candidateNodes.Keys.Except(baselineNodes.Keys).OrderBy(name => name).ToList();
        var removedActivities = baselineNodes.Keys.Except(candidateNodes.Keys).OrderBy(name => name).ToList();

        // Keeps only names present on both sides whose counts differ: baseline "Approve"=10 and
        // candidate 12 gives a shift of (10, 12), while 5 and 5 is dropped.
        var frequencyShifts = baselineNodes.Keys.Intersect(candidateNodes.Keys)
            .Select(name => new ActivityFrequencyShift(name, baselineNodes[name], candidateNodes[name]))
            .Where(shift => shift.BaselineFrequency != shift.CandidateFrequency)
            .OrderBy(shift => shift.CanonicalName)
            .ToList();

        var baselineEdges = baselineCanonicalDfg.EdgeFrequencies;
        var candidateEdges = candidateCanonicalDfg.EdgeFrequencies;

        // Edge lists are not sorted, so their order follows dictionary enumeration.
        var addedEdges = candidateEdges.Keys.Except(baselineEdges.Keys)
            .Select(ToEdge)
            .ToList();
        var removedEdges = baselineEdges.Keys.Except(candidateEdges.Keys)
            .Select(ToEdge)
            .ToList();
        // Same rule as activity shifts, keyed by the canonical (source, target) pair.
        var edgeShifts = baselineEdges.Keys.Intersect(candidateEdges.Keys)
            .Select(key => new EdgeFrequencyShift(ToEdge(key), baselineEdges[key], candidateEdges[key]))
            .Where(shift => shift.BaselineFrequency != shift.CandidateFrequency)
            .ToList();

        logger.LogInformation(
            "ComparisonDiff {Baseline} → {Candidate}: +{Added}/-{Removed} активностей",
            baselineSnapshotId, candidateSnapshotId, addedActivities.Count, removedActivities.Count);

        return new ComparisonDiff(
            baselineSnapshotId,
            candidateSnapshotId,
            addedActivities,
            removedActivities,
            frequencyShifts,
            addedEdges,
            removedEdges,
            edgeShifts);
    }

    public async Task<IReadOnlyDictionary<string, string>> GetBusinessProcessCanonicalMapAsync(
        Guid businessProcessId,
        CancellationToken cancellationToken)
        => await BuildCanonicalMapAsync(businessProcessId, cancellationToken);

    /// <summary>
    /// Pairs with GetBusinessProcessCanonicalMapAsync, which supplies the map it expects.
    /// </summary>
    public CanonicalDfg CanonicalizeDfg(ProcessSnapshot snapshot, IReadOnlyDictionary<string, string> canonicalMap)
    {
        var dfg = DeserializeDfg(snapshot.DfgJson);
        return new CanonicalDfg(
            AggregateNodes(dfg, canonicalMap),
            AggregateEdges(dfg, canonicalMap));
    }

    private async Task<IReadOnlyDictionary<string, string>> BuildCanonicalMapAsync(
        Guid businessProcessId,
        CancellationToken cancellationToken)
    {
        // Only mappings whose SourceKind is "discovered" count, and the inner join drops any
        // mapping whose canonical activity row does not exist.
        var pairs = await dbContext.ActivityMappings
            .Where(mapping => mapping.BusinessProcessId == businessProcessId &&
                              mapping.SourceKind == "discovered")
            .Join(
                dbContext.CanonicalActivities,
                mapping => mapping.CanonicalActivityId,
                activity => activity.Id,
                (mapping, activity) => new { mapping.SourceActivityName, activity.CanonicalName })
            .ToListAsync(cancellationToken);

        // ToDictionary throws ArgumentException if one SourceActivityName occurs twice, for
        // example when it is mapped to two canonical activities.
        return pairs.ToDictionary(pair => pair.SourceActivityName, pair => pair.CanonicalName);
    }

    /// <summary>
    /// Names with no mapping pass through unchanged, so unmapped activities still take part in the
    /// diff.
    /// </summary>
    private static string Canonical(string activityName, IReadOnlyDictionary<string, string> canonicalByName)
        => canonicalByName.TryGetValue(activityName, out var canonicalName) ? canonicalName : activityName;

    private static Dictionary<string, int> AggregateNodes(DirectlyFollowsGraph dfg, IReadOnlyDictionary<string, string> canonicalByName)
    {
        var result = new Dictionary<string, int>();
        foreach (var node in dfg.Nodes)
        {
            var canonicalName = Canonical(node.ActivityName, canonicalByName);
            // Frequencies of merged names are summed: "Check A"=3 and "Check B"=4, both mapped to
            // "Check", give "Check"=7.
            result[canonicalName] = result.GetValueOrDefault(canonicalName) + node.Frequency;
        }

        return result;
    }

    private static Dictionary<(string Source, string Target), int> AggregateEdges(DirectlyFollowsGraph dfg, IReadOnlyDictionary<string, string> canonicalByName)
    {
        var result = new Dictionary<(string, string), int>();
        foreach (var edge in dfg.Edges)
        {
            // An edge between two names that share a canonical name becomes a self-loop such as
            // ("Check", "Check"), and its frequency is added like any other merged edge.
            var key = (Canonical(edge.Source, canonicalByName), Canonical(edge.Target, canonicalByName));
            result[key] = result.GetValueOrDefault(key) + edge.Frequency;
        }

        return result;
    }

    private static CanonicalEdge ToEdge((string Source, string Target) key)
        => new(key.Source, key.Target);

    /// <summary>
    /// A JSON literal null yields an empty graph, so that snapshot shows every activity and edge of
    /// the other side as added or removed.
    /// </summary>
    private static DirectlyFollowsGraph DeserializeDfg(string dfgJson)
        => JsonSerializer.Deserialize<DirectlyFollowsGraph>(dfgJson)
           ?? new DirectlyFollowsGraph(Array.Empty<DfgNode>(), Array.Empty<DfgEdge>());
}

/// <summary>
/// Aggregated frequencies keyed by canonical activity name and by canonical (source, target) pair.
/// </summary>
public sealed record CanonicalDfg(
    IReadOnlyDictionary<string, int> NodeFrequencies,
    IReadOnlyDictionary<(string Source, string Target), int> EdgeFrequencies);
