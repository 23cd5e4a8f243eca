/*
 * Holds one external API request sample: endpoint label and failure flag.
 */
namespace WelveLia.Services.Telemetry.ExternalApi;

internal readonly record struct ExternalApiMetricPoint(string Endpoint, bool IsError);
