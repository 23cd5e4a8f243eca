/*
 * Streams each telemetry row whose action name starts with "feedback_" into the destination as
 * semicolon-separated CSV. A UTF-8 byte order mark comes first, then a header row, then one row
 * per record, with the action name split into ID, type and value columns. Rows are read
 * asynchronously without change tracking.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using NReco.Csv;
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;

namespace WelveLia.Services.Telemetry.Sources;

/// <summary>
/// Источник для выгрузки метрик обратной связи.
/// </summary>
internal sealed class FeedbackMetricsSource(TelemetryDbContext dataContext) : IAnalyticMetricsSource, IScopedService
{
    private static readonly byte[] Bom = "\uFEFF"u8.ToArray();

    /// <inheritdoc/>
    public string Name => "feedback_metrics";

    /// <inheritdoc/>
    public string Extension => ".csv";

    /// <inheritdoc/>
    public async ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken)
    {
        // The mark goes straight to the stream before the writer exists, so it precedes all
        // buffered text.
        await destination.WriteAsync(Bom, cancelToken);

        var metrics = dataContext.Telemetry
            .AsNoTracking()
            .Where(metric => metric.ActionName.StartsWith("feedback_"))
            .Select(metric => new {
                metric.ActionName,
                metric.Count,
                metric.DateModified
            })
            .AsAsyncEnumerable();

        // leaveOpen keeps the caller's stream open when the writer is disposed.
        await using var writer = new StreamWriter(destination, leaveOpen: true);
        var csvWriter = new CsvWriter(writer, ";");

        csvWriter.WriteField("ID метрики");
        csvWriter.WriteField("Тип метрики");
        csvWriter.WriteField("Оценка");
        csvWriter.WriteField("Количество");
        csvWriter.WriteField("Дата последнего ответа");
        csvWriter.NextRecord();

        await foreach (var metric in metrics.WithCancellation(cancelToken))
        {
            // Example: "feedback_42.type_star.val_5" gives ID "42", type "star", value "5". If
            // there are fewer dot segments, the missing columns become "unknown". Replace removes
            // every occurrence of each prefix, not only a leading one.
            var parts = metric.ActionName.Split('.');
            var rawId = parts[0].Replace("feedback_", "");
            var rawType = parts.Length > 1 ? parts[1].Replace("type_", "") : "unknown";
            var rawVal = parts.Length > 2 ? parts[2].Replace("val_", "") : "unknown";

            csvWriter.WriteField(rawId);
            csvWriter.WriteField(rawType);
            csvWriter.WriteField(rawVal);
            csvWriter.WriteField(metric.Count.ToString());
            csvWriter.WriteField(metric.DateModified.ToString(System.Globalization.CultureInfo.InvariantCulture));
            csvWriter.NextRecord();
        }

        // Pushes the buffered rows to the stream before the method returns.
        await writer.FlushAsync(cancelToken);
    }
}
