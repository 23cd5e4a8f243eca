namespace WelveLia.Application.DTOs.ProcessModeling.Map;

/// <summary>
/// Represents a waypoint in a connector path.
/// </summary>
public record MapConnectorWaypointDto(double X, double Y, int Index);
