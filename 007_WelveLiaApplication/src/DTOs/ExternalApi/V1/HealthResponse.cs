namespace WelveLia.Application.DTOs.ExternalApi.V1;

/// <summary>
/// The aggregate health status in lower case, the application version and the time of the check.
/// </summary>
public sealed class HealthResponse
{
    public required string Status { get; init; }
    public required string Version { get; init; }
    public DateTime Timestamp { get; init; }
}
