namespace WelveLia.Application.DTOs.ProcessModeling.Map;

/// <summary>
/// Represents the data for a callout connector.
/// </summary>
public record MapCalloutConnectorDataDto;
