namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema;

/// <summary>
/// Метрики TTV для одной версии карты процесса.
/// </summary>
public sealed record ProcessMapVersionTtvMetrics
{
    public required int VersionNumber { get; init; }

    /// <summary>
    /// The wait is ApprovedAt minus this: created 10:00 and approved 14:30 gives 4.5 hours.
    /// </summary>
    public required DateTimeOffset CreatedAt { get; init; }

    public required bool CreatedInApproval { get; init; }

    /// <summary>
    /// Момент принятия версии. Может быть null.
    /// </summary>
    public DateTimeOffset? ApprovedAt { get; init; }
}
