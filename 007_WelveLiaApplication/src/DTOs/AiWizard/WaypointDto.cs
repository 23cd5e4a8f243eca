namespace WelveLia.Application.DTOs.AiWizard;

/// <summary>
/// Путевая точка коннектора.
/// </summary>
public sealed record WaypointDto
{
    /// <summary>
    /// None of these is required, so each defaults to zero when omitted.
    /// </summary>
    public double X { get; init; }
    public double Y { get; init; }
    public int Index { get; init; }
}
