/*
 * One external link: its identifier plus restriction and active flags, all required at
 * construction.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema;

public readonly struct ExternalLinkMetrics
{
    public required string LinkId { get; init; }
    public required bool HasRestriction { get; init; }
    public required bool IsActive { get; init; }
}
