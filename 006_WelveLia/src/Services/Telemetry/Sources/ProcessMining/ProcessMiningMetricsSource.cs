/*
 * Exports process-mining telemetry as indented JSON under the name process_mining_metrics. It
 * fetches the telemetry, wraps it in an envelope stamped with the license id, the app version and
 * the current time, and streams the envelope into the caller's destination.
 */
namespace WelveLia.Services.Telemetry.Sources.ProcessMining;

using WelveLia.AI.Services.Telemetry;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Interfaces;
using WelveLia.Helpers;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.Interfaces.Telemetry;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class ProcessMiningMetricsSource(
    IProcessMiningTelemetryProvider telemetryProvider,
    ILicenseConfigProvider licenseProvider,
    IDateTimeProvider dateTimeProvider) : IAnalyticMetricsSource, IScopedService
{
    public string Name => "process_mining_metrics";

    public string Extension => ".json";

    public async ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken)
    {
        var telemetry = await telemetryProvider.GetAsync(cancelToken);

        // The envelope reuses the telemetry's own schema version, so readers of the file see the
        // version of the payload rather than a separate one.
        var evelope = new ProcessMiningMetricsEnvelope
        {
            SchemaVersion = telemetry.SchemaVersion,
            ClientId = licenseProvider.GetLicenseUid(),
            AppVersion = AppHelper.GetAppVersion(),
            ExportDate = dateTimeProvider.Now,
            Telemetry = telemetry,
        };

        await JsonSerializer.SerializeAsync(destination, evelope, SerializerOptions, cancelToken);
    }

    /// <summary>
    /// Property names and enum values are written in lower snake case, so ExportDate becomes
    /// export_date. Null properties are left out of the output.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };
}
