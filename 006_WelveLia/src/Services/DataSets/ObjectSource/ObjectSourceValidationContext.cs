/*
 * Bundles what saving an object source is checked against: the configuration, the elements
 * available in each notation, the pairs already stored, and a system-managed flag. A pair is
 * identified by its NotationId and NotationElementId together.
 */
using WelveLia.Application.DTOs.DataSets.ObjectSource;

namespace WelveLia.Services.DataSets.ObjectSource;

public sealed record ObjectSourceValidationContext(
    SaveObjectSourceDto Configuration,
    IReadOnlyDictionary<int, IReadOnlyCollection<int>> AvailableElementIdsByNotationId,
    IReadOnlyCollection<SaveObjectSourcePairDto> ExistingPairs,
    bool IsSystemManaged)
{
    /// <summary>
    /// If ExistingPairs is empty, every pair is new. With an existing pair (1, 5), the pair (1, 6)
    /// is new.
    /// </summary>
    public bool IsNewPair(SaveObjectSourcePairDto pair) =>
        ExistingPairs.All(existing =>
            existing.NotationId != pair.NotationId ||
            existing.NotationElementId != pair.NotationElementId);

    /// <summary>
    /// This is false when the notation id is missing from the map, not only when the element is
    /// absent.
    /// </summary>
    public bool IsAvailable(SaveObjectSourcePairDto pair) =>
        AvailableElementIdsByNotationId.TryGetValue(pair.NotationId, out var elementIds)
        && elementIds.Contains(pair.NotationElementId);
}
