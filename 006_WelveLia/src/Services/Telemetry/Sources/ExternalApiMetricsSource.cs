/*
 * Writes the external API traffic table as a semicolon-separated UTF-8 CSV with a BOM. It writes a
 * header row, then one row per endpoint with summed requests and errors and p50, p95 and p99
 * latency in milliseconds. Rows are built from histogram buckets read in order of endpoint and
 * bucket upper bound.
 */
using Microsoft.EntityFrameworkCore;
using NReco.Csv;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.ExternalApi;
using System.Globalization;
using System.Text;
namespace WelveLia.Services.Telemetry.Sources;
/// <summary>
/// Источник телеметрии по внешним обращениям API-сервера: объёму трафика,
/// доле ошибок и квантилям latency по конечным точкам. Зарегистрирован в DI
/// и подключается к сборке выгрузки вместе с остальными источниками
/// через CSV-артефакты.
/// </summary>
internal sealed class ExternalApiMetricsSource(TelemetryDbContext dataContext) : IAnalyticMetricsSource, IScopedService
{
    private static readonly byte[] Bom = Encoding.UTF8.GetPreamble();
    /// <inheritdoc />
    public string Name => "external_api_metrics";
    /// <inheritdoc />
    public string Extension => ".csv";
    /// <inheritdoc />
    public async ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken)
    {
        // The BOM goes straight to the stream before the StreamWriter wraps it. That writer's
        // default UTF-8 encoding writes no BOM of its own, so it appears only once.
        await destination.WriteAsync(Bom, cancelToken);
        // Sorting by upper bound puts each endpoint's buckets in ascending order, and GroupBy
        // below keeps that order within each group.
        ExternalApiMetric[] buckets = await dataContext.ExternalApiMetrics.AsNoTracking()
            .OrderBy(metric => metric.Endpoint).ThenBy(metric => metric.UpperBoundMs).ToArrayAsync(cancelToken);
        // leaveOpen keeps the caller's stream usable after the writer is disposed.
        await using var writer = new StreamWriter(destination, leaveOpen: true);
        var csv = new CsvWriter(writer, ";");
        csv.WriteField("Конечная точка");
        csv.WriteField("Количество запросов");
        csv.WriteField("Количество ошибок");
        csv.WriteField("p50, мс");
        csv.WriteField("p95, мс");
        csv.WriteField("p99, мс");
        csv.NextRecord();
        // With no buckets, only the header row is written.
        foreach (IGrouping<string, ExternalApiMetric> endpointBuckets in buckets.GroupBy(metric => metric.Endpoint))
        {
            ExternalApiMetric[] endpointData = endpointBuckets.ToArray();
            csv.WriteField(endpointBuckets.Key);
            csv.WriteField(FormatCount(endpointData.Sum(bucket => bucket.RequestsCount)));
            csv.WriteField(FormatCount(endpointData.Sum(bucket => bucket.ErrorsCount)));
            csv.WriteField(FormatPercentile(endpointData, 0.5));
            csv.WriteField(FormatPercentile(endpointData, 0.95));
            csv.WriteField(FormatPercentile(endpointData, 0.99));
            csv.NextRecord();
        }
        // The flush pushes the buffered rows into the stream before the method returns.
        await writer.FlushAsync(cancelToken);
    }
    private static string FormatCount(long count)
        => count.ToString(CultureInfo.InvariantCulture);
    private static string FormatPercentile(ExternalApiMetric[] buckets, double quantile)
    {
        double? percentileMs = HistogramPercentile.Calculate(buckets, quantile);
        // A missing percentile gives an empty cell. Otherwise the value is rounded to whole
        // milliseconds, with midpoints away from zero (12.5 becomes 13), and written in invariant
        // culture.
        return percentileMs is null ? string.Empty
            : Math.Round(percentileMs.Value, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
    }
}
