/*
 * Wraps process-mining telemetry with its schema version, client id, app version and export time,
 * so one JSON object carries both the payload and its context.
 */
namespace WelveLia.Services.Telemetry.Sources.ProcessMining;

using WelveLia.AI.Models.Telemetry;

internal sealed record ProcessMiningMetricsEnvelope
{
    public required int SchemaVersion { get; init; }

    public required string ClientId { get; init; }

    public required string AppVersion { get; init; }

    public required DateTime ExportDate { get; init; }

    public required ProcessMiningTelemetry Telemetry { get; init; }
}
