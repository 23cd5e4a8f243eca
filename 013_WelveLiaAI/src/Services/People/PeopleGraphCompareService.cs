/*
 * Compares a people graph built for a baseline time window with one built for a candidate window.
 * For each node, handover edge, collaboration edge and SoD conflict, it reports whether the item
 * was added, removed or common, with before and after counts. CompareAsync builds both graphs
 * through the social network service from one query template, changing only the window. It hands
 * them to the static Diff and caches the result in memory for two minutes. Diff matches nodes by
 * key and passes the three edge-like lists to the generic DiffCounts, which needs each list to
 * carry unique keys.
 */
using Microsoft.Extensions.Caching.Memory;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.People;

/// <summary>
/// BaselineNodeCount and CandidateNodeCount are the raw node list sizes of each graph, while
/// CommonNodeCount counts the keys present in both.
/// </summary>
public sealed record PeopleGraphCompareResult(
    IReadOnlyList<PeopleNodeDiff> Nodes,
    IReadOnlyList<PeopleHandoverDiff> HandoverEdges,
    IReadOnlyList<PeopleCollaborationDiff> CollaborationEdges,
    IReadOnlyList<PeopleSodConflictDiff> SodConflicts,
    int BaselineNodeCount,
    int CandidateNodeCount,
    int CommonNodeCount);

public sealed class PeopleGraphCompareService(ISocialNetworkService socialNetworkService, IMemoryCache memoryCache) : IPeopleGraphCompareService
{
  private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(2);

  public async Task<PeopleGraphCompareResult> CompareAsync(Guid businessProcessId, DateTime baselineFromUtc, DateTime baselineToUtc, DateTime candidateFromUtc, DateTime candidateToUtc, PeopleGraphQuery template, CancellationToken cancellationToken)
  {
    // The key joins the template fields that shape the graph with both windows in round-trip
    // format, so requests that differ in any of these fields never share an entry. Null source
    // system or activity lists become empty segments, so null and an empty list map to the same
    // key.
    var metricsSegment = string.Join(",", template.Metrics);
    var filterSegment = $"{template.Anonymize}:{string.Join(",", template.SourceSystems ?? Array.Empty<string>())}:{string.Join(",", template.Activities ?? Array.Empty<string>())}:{template.CaseId}";
    var cacheKey = $"people-compare:{businessProcessId}:{template.Level}:{metricsSegment}:{template.IncludeUnresolved}:{filterSegment}:{baselineFromUtc:O}:{baselineToUtc:O}:{candidateFromUtc:O}:{candidateToUtc:O}";
    if (memoryCache.TryGetValue<PeopleGraphCompareResult>(cacheKey, out var cached) && cached is not null)
    {
      return cached;
    }

    // Both graphs use the same template with only From and To replaced, so differences come from
    // the time windows.
    var baseline = await socialNetworkService.BuildPeopleGraphAsync(businessProcessId, template with { From = baselineFromUtc, To = baselineToUtc }, cancellationToken).ConfigureAwait(false);
    var candidate = await socialNetworkService.BuildPeopleGraphAsync(businessProcessId, template with { From = candidateFromUtc, To = candidateToUtc }, cancellationToken).ConfigureAwait(false);
    var result = Diff(baseline, candidate);

    // An empty node diff is not cached, so when neither window has people, each call rebuilds both
    // graphs.
    if (result.Nodes.Count > 0)
    {
      memoryCache.Set(cacheKey, result, CacheTtl);
    }

    return result;
  }

  public static PeopleGraphCompareResult Diff(PeopleGraphResult baseline, PeopleGraphResult candidate)
  {
    // Keys compare ordinally, and a duplicate node key in either graph makes ToDictionary throw.
    var baselineNodes = baseline.Nodes.ToDictionary(node => node.Key, StringComparer.Ordinal);
    var candidateNodes = candidate.Nodes.ToDictionary(node => node.Key, StringComparer.Ordinal);

    var nodes = new List<PeopleNodeDiff>();
    var commonCount = 0;
    foreach (var key in baselineNodes.Keys.Union(candidateNodes.Keys, StringComparer.Ordinal))
    {
      baselineNodes.TryGetValue(key, out var before);
      candidateNodes.TryGetValue(key, out var after);
      // A key found only in the candidate is added, only in the baseline is removed, and in both
      // is common. A missing side reports zero event and case counts.
      var status = before is null ? "added" : after is null ? "removed" : "common";
      if (status == "common") commonCount++;
      // Descriptive fields come from the candidate node when it exists, so a common node shows the
      // candidate's name, position and department.
      var reference = after ?? before!;
      nodes.Add(new PeopleNodeDiff(key, reference.DisplayName, reference.Position, reference.Department, reference.IsResolved, status, before?.EventCount ?? 0, after?.EventCount ?? 0, before?.CaseCount ?? 0, after?.CaseCount ?? 0));
    }

    // Handover keys keep their direction, so an edge from A to B and one from B to A are separate
    // items.
    var handoverEdges = DiffCounts(baseline.HandoverEdges, candidate.HandoverEdges, edge => (edge.FromPerformerKey, edge.ToPerformerKey), edge => edge.Count, (pair, status, before, after) => new PeopleHandoverDiff(pair.Item1, pair.Item2, status, before, after));
    // Collaboration pairs are put in ordinal order so that (A, B) and (B, A) match across the two
    // graphs. If both orders appear in one list, they collide as a duplicate key.
    var collaborationEdges = DiffCounts(baseline.CollaborationEdges, candidate.CollaborationEdges, edge => NormalizePair(edge.PerformerKeyA, edge.PerformerKeyB), edge => edge.SharedCaseCount, (pair, status, before, after) => new PeopleCollaborationDiff(pair.Item1, pair.Item2, status, before, after));
    var sodConflicts = DiffCounts(AggregateSod(baseline.SodViolations), AggregateSod(candidate.SodViolations), item => (item.Signature.PerformerKey, item.Signature.ActivityA, item.Signature.ActivityB), item => item.Count, (sig, status, before, after) => new PeopleSodConflictDiff(sig.Item1, sig.Item2, sig.Item3, status, before, after));

    return new PeopleGraphCompareResult(nodes, handoverEdges, collaborationEdges, sodConflicts, baseline.Nodes.Count, candidate.Nodes.Count, commonCount);
  }

  private static (string A, string B) NormalizePair(string a, string b) => string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);

  private sealed record SodSignature(string PerformerKey, string ActivityA, string ActivityB);

  /// <summary>
  /// Counts violations per performer and activity pair, putting the pair in ordinal order so
  /// reversed pairs merge. For example, (p, Pay, Approve) and (p, Approve, Pay) give one signature
  /// (p, Approve, Pay) with count 2, because record equality compares by value.
  /// </summary>
  private static IReadOnlyList<(SodSignature Signature, int Count)> AggregateSod(IReadOnlyList<SodViolation> violations) =>
    violations
      .GroupBy(violation => new SodSignature(violation.PerformerKey, string.CompareOrdinal(violation.ActivityA, violation.ActivityB) <= 0 ? violation.ActivityA : violation.ActivityB, string.CompareOrdinal(violation.ActivityA, violation.ActivityB) <= 0 ? violation.ActivityB : violation.ActivityA))
      .Select(group => (group.Key, group.Count()))
      .ToList();

  private static IReadOnlyList<TDiff> DiffCounts<TItem, TKey, TDiff>(
      IReadOnlyList<TItem> baseline,
      IReadOnlyList<TItem> candidate,
      Func<TItem, TKey> keyOf,
      Func<TItem, int> countOf,
      Func<TKey, string, int, int, TDiff> make)
      where TKey : notnull
  {
    // Each list is indexed by its key, and a duplicate key throws. A missing side leaves its count
    // at the default zero, so an added item reports a before count of 0.
    var before = baseline.ToDictionary(keyOf, countOf);
    var after = candidate.ToDictionary(keyOf, countOf);
    var result = new List<TDiff>();
    foreach (var key in before.Keys.Union(after.Keys))
    {
      var hasBefore = before.TryGetValue(key, out var beforeCount);
      var hasAfter = after.TryGetValue(key, out var afterCount);
      var status = !hasBefore ? "added" : !hasAfter ? "removed" : "common";
      result.Add(make(key, status, beforeCount, afterCount));
    }
    return result;
  }
}
