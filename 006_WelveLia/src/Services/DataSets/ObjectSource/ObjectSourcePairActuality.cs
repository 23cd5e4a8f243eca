using WelveLia.Application.DTOs.DataSets.ObjectSource;

namespace WelveLia.Services.DataSets.ObjectSource;

/// <summary>
/// Evaluates whether an existing object source's (NotationId, NotationElementId) pair is still valid,
/// and if not, why. Single source of truth consulted by the matrix projection, Connect/Update validation,
/// and DTO enrichment — keep all three callers aligned by going through this class.
/// </summary>
public static class ObjectSourcePairActuality
{
    /// <summary>
    /// Returns <c>null</c> when the pair is valid and the source should be displayed as actual.
    /// Returns the specific reason when the source is legacy-orphan content from a prior chain state.
    /// <paramref name="availableElementIdsByNotationId"/> must contain every notation referenced by the EDS chain.
    /// </summary>
    public static ObjectSourcePairNotActualReason? ResolveNotActualReason(
        IReadOnlyDictionary<int, IReadOnlyCollection<int>> availableElementIdsByNotationId,
        int notationId,
        int notationElementId)
    {
        // A notation absent from the map reads as outside the chain, so an incomplete map marks
        // valid sources as not actual.
        if (!availableElementIdsByNotationId.TryGetValue(notationId, out var availableElements))
            return ObjectSourcePairNotActualReason.NotationDisabled;

        // This is checked only once the notation is found, so a missing notation always takes
        // precedence over a missing element.
        if (!availableElements.Contains(notationElementId))
            return ObjectSourcePairNotActualReason.ElementDisabled;

        return null;
    }
}
