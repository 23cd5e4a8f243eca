namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema;

/// <summary>
/// Метрики Time-To-Value: для времени от первого экспорта в регламентную карту до
/// принятия/утверждения каждой версии карты.
/// </summary>
public sealed record ProcessMapTtvMetrics
{
    public required Guid MapId { get; init; }

    /// <summary>
    /// Момент первого экспорта в регламентную карту. Null,
    /// если экспорта в регламентную карту еще не было.
    /// </summary>
    public DateTime? FirstRegulationExportedAt { get; init; }

    /// <summary>
    /// FirstRegulationExportedAt is a DateTime but version times are DateTimeOffset; convert before
    /// subtracting. Versions may be empty.
    /// </summary>
    public required ProcessMapVersionTtvMetrics[] Versions { get; init; }
}
