namespace WelveLia.AI.Models.Ocpm;

/// <summary>
/// Relation co-occurrence and shared event pair signals used to suggest object containment or
/// synchronization hierarchy across object types.
/// </summary>
public sealed record ObjectTypeInteractions(
    IReadOnlyList<ObjectTypePairCount> Relations,
    IReadOnlyList<ObjectTypePairCount> SharedEvents)
{
    public static ObjectTypeInteractions Ordered(
        IEnumerable<ObjectTypePairCount> relations,
        IEnumerable<ObjectTypePairCount> sharedEvents) =>
        new(
            OrderPairs(relations),
            OrderPairs(sharedEvents));

    /// <summary>
    /// Highest count first. Ties fall back to TypeA, then TypeB, compared ordinally, so the order
    /// stays the same across cultures. Empty input gives an empty list.
    /// </summary>
    private static List<ObjectTypePairCount> OrderPairs(IEnumerable<ObjectTypePairCount> pairs) =>
        pairs
            .OrderByDescending(pair => pair.Count)
            .ThenBy(pair => pair.TypeA, StringComparer.Ordinal)
            .ThenBy(pair => pair.TypeB, StringComparer.Ordinal)
            .ToList();
}
