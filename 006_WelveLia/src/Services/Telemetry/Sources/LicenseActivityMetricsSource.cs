/*
 * Exports license events from the telemetry database as a semicolon-separated CSV file.
 * LoadMetrics writes a UTF-8 byte-order mark straight to the destination and then wraps the stream
 * in a StreamWriter and a CSV writer. It writes a header row and then streams the events oldest
 * first, one row per event. Name and Extension give the export file name, built from the current
 * request host and the current UTC date.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using NReco.Csv;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;

namespace WelveLia.Services.Telemetry.Sources;

internal sealed class LicenseActivityMetricsSource : IAnalyticMetricsSource, IScopedService
{
    private readonly TelemetryDbContext _dbContext;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IDateTimeProvider _dateTimeProvider;
    /// <summary>
    /// The UTF-8 preamble is written ahead of the CSV text, because a StreamWriter built from a
    /// stream with no encoding given writes no preamble of its own.
    /// </summary>
    private static readonly byte[] Bom = Encoding.UTF8.GetPreamble();

    public LicenseActivityMetricsSource(
        TelemetryDbContext dataContext,
        IHttpContextAccessor httpContextAccessor,
        IDateTimeProvider dateTimeProvider)
    {
        _dbContext = dataContext;
        _httpContextAccessor = httpContextAccessor;
        _dateTimeProvider = dateTimeProvider;
    }

    private HttpContext? HttpContext => _httpContextAccessor.HttpContext;
    /// <summary>
    /// The name follows the pattern licenses_&lt;host&gt;_&lt;dd-MM-yyyy&gt;. With no current
    /// HttpContext the host part is empty, which leaves two adjacent underscores.
    /// </summary>
    public string Name => $"licenses_{HttpContext?.Request.Host.Host}_{_dateTimeProvider.UtcNow:dd-MM-yyyy}";
    public string Extension => ".csv";

    public async ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken)
    {
        await destination.WriteAsync(Bom, cancelToken);

        // This read-only query is streamed row by row rather than loaded into a list, and rows
        // come ordered by occurrence time.
        var metrics = _dbContext.LicenseEvents
            .AsNoTracking()
            .OrderBy(licenseEvent => licenseEvent.OccurredAt)
            .AsAsyncEnumerable();

        // leaveOpen keeps the caller's stream usable after this writer is disposed.
        await using var writer = new StreamWriter(destination, leaveOpen: true);
        var csvWriter = new CsvWriter(writer, ";");

        csvWriter.WriteField("ИД клиента");
        csvWriter.WriteField("Хэш пользователя");
        csvWriter.WriteField("UID лицензии");
        csvWriter.WriteField("Тип лицензии");
        csvWriter.WriteField("Вид лицензии");
        csvWriter.WriteField("Тип операции");
        csvWriter.WriteField("Метод назначения");
        csvWriter.WriteField("Дата и время");
        // The eight header columns must stay in the same order as the fields written for each
        // event below.
        csvWriter.NextRecord();

        await foreach (var licenseEvent in metrics.WithCancellation(cancelToken))
        {
            csvWriter.WriteField(licenseEvent.ClientId);
            csvWriter.WriteField(licenseEvent.UserHash);
            csvWriter.WriteField(licenseEvent.LicenseUid);
            csvWriter.WriteField(licenseEvent.LicenseType.GetEnumDescriptionOrName());
            // The boolean flag is written as one of two fixed labels, not as True or False.
            csvWriter.WriteField(licenseEvent.IsConcurrent ? "конкурентная" : "стандартная");
            csvWriter.WriteField(licenseEvent.Operation.ToString());
            csvWriter.WriteField(licenseEvent.Method.ToString());
            csvWriter.WriteField(licenseEvent.OccurredAt.ToString(CultureInfo.InvariantCulture));
            csvWriter.NextRecord();
        }

        // This pushes the buffered rows into the destination while the cancellation token still
        // applies. Disposal with leaveOpen then leaves the stream open.
        await writer.FlushAsync(cancelToken);
    }
}
