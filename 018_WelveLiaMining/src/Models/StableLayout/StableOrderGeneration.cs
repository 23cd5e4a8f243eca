/*
 * Layout ordering results: activity lists per rank plus backbone activities, a rank for each
 * activity, and numbered sequences of activities with source-to-target edges.
 */
namespace WelveLia.Mining.Models.StableLayout;

public sealed record GlobalOrderResult(
    IReadOnlyList<IReadOnlyList<string>> RankOrders,
    IReadOnlyList<string> BackboneActivities);

public sealed record GlobalRankingResult(
    IReadOnlyDictionary<string, int> RankByActivity,
    IReadOnlyList<NodeSequence> Sequences);

public sealed record NodeSequence(
    int Id,
    IReadOnlyList<string> Activities,
    IReadOnlyList<(string Src, string Tgt)> Edges);
