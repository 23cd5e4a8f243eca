namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

/// <summary>
/// DTO for NotationElementMarker data
/// </summary>
public record NotationElementMarkerDTO(int Id, string displayName);
