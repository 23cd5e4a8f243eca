namespace WelveLia.Application.DTOs.DataSets.ObjectSource;

/// <summary>
/// Pairs left out of a save are dropped, because the save replaces the whole set.
/// </summary>
public sealed record SaveObjectSourcePairDto(int NotationId, int NotationElementId);

/// <summary>
/// Replaces the set of notation → element pairs for an ObjectSource dataset.
/// </summary>
public sealed record SaveObjectSourceDto(
    bool IsEnabled,
    IReadOnlyList<SaveObjectSourcePairDto> NotationElements,
    IReadOnlyList<SaveObjectSourcePropertyDto>? PropertyMappings = null);
