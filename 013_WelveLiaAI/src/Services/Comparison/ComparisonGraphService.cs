/*
 * Builds a merged view of two snapshots of the same business process, where each activity and each
 * transition is marked as present in both, only the candidate, or only the baseline. BuildAsync
 * loads both snapshots and picks a mode from their source kinds. It then canonicalizes each
 * snapshot's frequency graph with one shared name map and merges the node and edge frequencies.
 * The result is a single ComparisonGraphView.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Comparison;

/// <summary>
/// Графовая карта двух снапшотов процесса: объединённый канонический DFG с признаком
/// принадлежности каждого узла и ребра. Объединение выполняется по каноническим именам,
/// поэтому «одно и то же» из двух снапшотов склеивается в один граф. Режим определяется парой источников:
/// design-diff (bpmn↔bpmn), conformance (bpmn↔event-log), drift (event-log↔event-log).
/// </summary>
public sealed class ComparisonGraphService
{
    private readonly AiDbContext _db;
    /// <summary>
    /// Supplies the per-process canonical name map and turns each snapshot into canonical node and
    /// edge frequency tables.
    /// </summary>
    private readonly ComparisonDiffService _diff;
    private readonly ILogger<ComparisonGraphService> _logger;

    public ComparisonGraphService(AiDbContext dbContext, ComparisonDiffService diffService, ILogger<ComparisonGraphService> logger)
    {
        _db = dbContext;
        _diff = diffService;
        _logger = logger;
    }

    public async Task<ComparisonGraphView> BuildAsync(Guid baselineSnapshotId, Guid candidateSnapshotId, CancellationToken cancellationToken)
    {
        // A missing snapshot id throws instead of returning an empty graph, and so does a pair
        // from different business processes.
        var baseline = await _db.ProcessSnapshots.FirstOrDefaultAsync(item => item.Id == baselineSnapshotId, cancellationToken)
            ?? throw new InvalidOperationException($"Снапшот {baselineSnapshotId} не найден");
        var candidate = await _db.ProcessSnapshots.FirstOrDefaultAsync(item => item.Id == candidateSnapshotId, cancellationToken)
            ?? throw new InvalidOperationException($"Снапшот {candidateSnapshotId} не найден");
        if (baseline.BusinessProcessId != candidate.BusinessProcessId)
        {
            throw new InvalidOperationException("Снапшоты принадлежат разным бизнес-процессам");
        }

        // Arms are tried in order: both "bpmn-derived" gives design-diff, exactly one gives
        // conformance, and any other pair of kinds, including two unknown ones, falls through to
        // drift.
        var mode = (baseline.SourceKind, candidate.SourceKind) switch
        {
            ("bpmn-derived", "bpmn-derived") => "design-diff",
            ("bpmn-derived", _) or (_, "bpmn-derived") => "conformance",
            _ => "drift",
        };

        // Одна канонизация для обоих снапшотов: канонические ключи совпадут, и одинаковые
        // действия объединятся в один узел. Разные процессы канонизируются раздельно.
        var canonicalMap = await _diff.GetBusinessProcessCanonicalMapAsync(baseline.BusinessProcessId, cancellationToken);
        // Both sides must use the same canonicalMap; otherwise equal activities could get
        // different keys and show up as one Removed plus one Added.
        var leftDfg = _diff.CanonicalizeDfg(baseline, canonicalMap);
        var rightDfg = _diff.CanonicalizeDfg(candidate, canonicalMap);

        var nodes = MergeNodes(leftDfg.NodeFrequencies, rightDfg.NodeFrequencies);
        var edges = MergeEdges(leftDfg.EdgeFrequencies, rightDfg.EdgeFrequencies);

        _logger.LogInformation(
            "ComparisonGraph {Baseline}→{Candidate} [{Mode}]: {NodeCount} узлов, {EdgeCount} рёбер",
            baselineSnapshotId, candidateSnapshotId, mode, nodes.Count, edges.Count);

        return new ComparisonGraphView(baselineSnapshotId, candidateSnapshotId, mode, nodes, edges);
    }

    private static IReadOnlyList<ComparisonGraphNode> MergeNodes(
        IReadOnlyDictionary<string, int> baseline, IReadOnlyDictionary<string, int> candidate)
    {
        var nodes = new List<ComparisonGraphNode>();
        // The union holds each name once, and sorting by name keeps node order stable between
        // calls.
        foreach (var name in baseline.Keys.Union(candidate.Keys).OrderBy(name => name))
        {
            // TryGetValue leaves the count at 0 when the key is absent, so Added nodes report
            // baseCount 0 and Removed nodes report candidateCount 0.
            var inBaseline = baseline.TryGetValue(name, out var baseCount);
            var inCandidate = candidate.TryGetValue(name, out var candidateCount);
            var status = inBaseline && inCandidate ? ComparisonElementStatus.Common
                : inCandidate ? ComparisonElementStatus.Added
                : ComparisonElementStatus.Removed;
            // Only Common nodes with a positive baseline get a percentage; for example, base 40
            // and candidate 50 give (50-40)/40*100 = 25. A zero baseline yields 0 and avoids
            // dividing by zero.
            var changePercent = status == ComparisonElementStatus.Common && baseCount > 0
                ? (double)(candidateCount - baseCount) / baseCount * 100d
                : 0d;
            nodes.Add(new ComparisonGraphNode(name, status, baseCount, candidateCount, changePercent));
        }

        return nodes;
    }

    private static IReadOnlyList<ComparisonGraphEdge> MergeEdges(
        IReadOnlyDictionary<(string, string), int> baseline, IReadOnlyDictionary<(string, string), int> candidate)
    {
        var edges = new List<ComparisonGraphEdge>();
        // Edges are not sorted: baseline keys come first, then keys found only in the candidate.
        foreach (var key in baseline.Keys.Union(candidate.Keys))
        {
            var inBaseline = baseline.TryGetValue(key, out var baseCount);
            var inCandidate = candidate.TryGetValue(key, out var candidateCount);
            var status = inBaseline && inCandidate ? ComparisonElementStatus.Common
                : inCandidate ? ComparisonElementStatus.Added
                : ComparisonElementStatus.Removed;
            // Edges carry both raw counts but no change percentage, unlike nodes.
            edges.Add(new ComparisonGraphEdge(key.Item1, key.Item2, status, baseCount, candidateCount));
        }

        return edges;
    }
}
