/*
 * Streams every telemetry row, unfiltered, into the destination as semicolon-separated CSV with
 * columns for action name, count and last modification date. A UTF-8 byte order mark is written
 * first, then a header row, then one row per record read asynchronously without change tracking.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using NReco.Csv;
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;

namespace WelveLia.Services.Telemetry.Sources;

/// <summary>
/// Источник для выгрузки устаревших метрик.
/// </summary>
internal sealed class LegacyMetricsSource(TelemetryDbContext dataContext) : IAnalyticMetricsSource, IScopedService
{
    private static readonly byte[] Bom = "\uFEFF"u8.ToArray();

    /// <inheritdoc/>
    public string Name => "legacy_metrics";

    /// <inheritdoc/>
    public string Extension => ".csv";

    /// <inheritdoc/>
    public async ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken)
    {
        // Written directly to the stream before the writer is created, so it comes ahead of the
        // header.
        await destination.WriteAsync(Bom, cancelToken);

        var metrics = dataContext.Telemetry
            .AsNoTracking()
            .Select(metric => new
            {
                metric.Count,
                metric.ActionName,
                metric.DateModified
            })
            .AsAsyncEnumerable();

        // leaveOpen leaves the caller's stream usable after the writer is disposed.
        await using var writer = new StreamWriter(destination, leaveOpen: true);
        var csvWriter = new CsvWriter(writer, ";");

        csvWriter.WriteField("Действие");
        csvWriter.WriteField("Количество повторений");
        csvWriter.WriteField("Дата последнего повторения");
        csvWriter.NextRecord();

        await foreach (var metric in metrics.WithCancellation(cancelToken))
        {
            csvWriter.WriteField(metric.ActionName);
            csvWriter.WriteField(metric.Count.ToString());
            // Invariant culture keeps the date format independent of the server's regional
            // settings.
            csvWriter.WriteField(metric.DateModified.ToString(System.Globalization.CultureInfo.InvariantCulture));
            csvWriter.NextRecord();
        }

        await writer.FlushAsync(cancelToken);
    }
}
