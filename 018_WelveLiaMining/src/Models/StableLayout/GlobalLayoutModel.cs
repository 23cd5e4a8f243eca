/*
 * Immutable layout snapshot: each activity's rank, the activity orders per rank, and backbone
 * activities.
 */
namespace WelveLia.Mining.Models.StableLayout;

public sealed record GlobalLayoutModel(
    int Version,
    IReadOnlyDictionary<string, int> RankByActivity,
    IReadOnlyList<IReadOnlyList<string>> RankOrders,
    IReadOnlyList<string> BackboneActivities)
{
    public const int SchemaVersion = 1;
}
