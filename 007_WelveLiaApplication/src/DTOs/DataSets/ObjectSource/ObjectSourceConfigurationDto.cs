namespace WelveLia.Application.DTOs.DataSets.ObjectSource;

/// <summary>
/// Full per-notation-element configuration response for an ObjectSource dataset.
/// </summary>
public sealed record ObjectSourceConfigurationDto(
    Guid DataSetId,
    bool IsEnabled,
    bool IsSystem,
    bool IsAllowToEdit,
    IReadOnlyList<ObjectSourceNotationElementDto> NotationElements);
