namespace WelveLia.Application.DTOs.DataSets.ObjectSource;

/// <summary>
/// A notation element definition available for selection.
/// </summary>
public sealed record AvailableNotationElementDto(
    int Id,
    string Name,
    string? DisplayName,
    string Type,
    string? SubType);
