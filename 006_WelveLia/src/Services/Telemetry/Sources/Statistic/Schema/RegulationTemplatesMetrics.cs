/*
 * Regulation template block holding only the number of templates.
 */
namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema;

public readonly struct RegulationTemplatesMetrics
{
    public required int CountTemplates { get; init; }
}
