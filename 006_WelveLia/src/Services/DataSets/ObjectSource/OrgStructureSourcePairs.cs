using System.Collections.Frozen;
using WelveLia.Application.DTOs.DataSets.ObjectSource;
using WelveLia.Common;

namespace WelveLia.Services.DataSets.ObjectSource;

/// <summary>
/// Автоподбор пар схем для источника на основе орг-структуры.
/// </summary>
public static class OrgStructureSourcePairs
{
    public sealed record Candidate(
        int NotationId,
        string NotationName,
        int ElementId,
        string ElementName,
        string ElementDisplayName);

    /// <param name="orgStructureSetOrder">Order набора орг-структуры (null для обычных источников).</param>
    /// <param name="candidates">Кандидаты из БД для всех схем.</param>
    /// <param name="availableElementIdsByNotationId">notationId → доступные elementId в PropertyGroup (для IsActual).</param>
    /// <param name="instanceCounts">(notationName, elementName) → есть ли данные в ObjectModelInstances.</param>
    /// <returns>Отфильтрованные пары нужного набора, отсортированные по NotationName.</returns>
    public static List<ObjectSourceNotationElementDto> Select(
        int? orgStructureSetOrder,
        IReadOnlyCollection<Candidate> candidates,
        IReadOnlyDictionary<int, IReadOnlyCollection<int>> availableElementIdsByNotationId,
        ObjectSourceInstanceCounts instanceCounts)
    {
        // A null order, as for ordinary sources, or an order with no entry in the map yields no
        // pairs rather than every candidate.
        if (orgStructureSetOrder is not { } order
            || !OrgStructureObjectSourceElements.ELEMENT_BY_NOTATION_BY_SET_ORDER.TryGetValue(order, out var elementByNotation))
        {
            return [];
        }

        // Notation names are looked up with the map's own comparer, and element names compare
        // case-insensitively. Unavailable pairs are kept and carry a not-actual reason. Ties in
        // NotationName keep candidate order, since OrderBy is stable.
        return candidates
            .Where(c => elementByNotation.TryGetValue(c.NotationName, out var requiredElementName)
                     && string.Equals(c.ElementName, requiredElementName, StringComparison.OrdinalIgnoreCase))
            .Select(c => new ObjectSourceNotationElementDto(
                c.NotationId,
                c.NotationName,
                c.ElementId,
                c.ElementName,
                c.ElementDisplayName,
                ObjectSourcePairActuality.ResolveNotActualReason(availableElementIdsByNotationId, c.NotationId, c.ElementId),
                instanceCounts.HasAny(c.NotationName, c.ElementName)))
            .OrderBy(pair => pair.NotationName)
            .ToList();
    }
}
