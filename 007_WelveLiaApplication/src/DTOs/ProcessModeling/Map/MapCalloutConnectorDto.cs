namespace WelveLia.Application.DTOs.ProcessModeling.Map;

/// <summary>
/// Represents a callout connector for process modeling with associated data.
/// </summary>
public record MapCalloutConnectorDto : MapBaseConnectorDto
{
    /// <summary>
    /// Gets the data associated with the callout connector.
    /// </summary>
    public MapCalloutConnectorDataDto Data { get; init; }
}
