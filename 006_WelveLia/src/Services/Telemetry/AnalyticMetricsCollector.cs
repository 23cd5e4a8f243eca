/*
 * Exports analytic metrics as an archive written into the caller's stream, then records the
 * outcome with the security audit service. Collect has the archive writer write every registered
 * metrics source first, then one entry per completed quarter, then finish the archive. Source
 * failures collected by the writer do not stop the export; they only turn the success audit event
 * into a warning. Any exception is audited as an error and rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Telemetry;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Telemetry;

namespace WelveLia.Services.Telemetry;

/// <remarks>
/// Registered as SCOPED (not singleton): depends on scoped
/// <see cref="ISecurityAuditService"/>.
/// </remarks>
internal sealed class AnalyticMetricsCollector(
    ISecurityAuditService securityAuditService,
    IEnumerable<IAnalyticMetricsSource> sources,
    TelemetryDbContext telemetryContext,
    IQuarterlyMetricsArchiveStorage quarterlyArchiveStorage,
    ILogger<AnalyticMetricsCollector> logger)
    : IAnalyticMetricsCollector, IScopedService
{
    /// <summary>
    /// Used both as the entry directory and as the prefix of each quarterly entry path.
    /// </summary>
    private const string QuartersEntryDirectory = "quarters";

    public async Task Collect(Stream destination, CancellationToken cancelToken)
    {
        try
        {
            // Declared outside the using block so the failures can still be read after the writer
            // is disposed.
            AnalyticMetricsArchiveWriter.SourceFailure[] failures;
            await using (var archive = new AnalyticMetricsArchiveWriter(destination, logger))
            {
                await archive.WriteSourcesAsync(sources, cancelToken);
                // Quarterly entries must be written after the sources and before FinishAsync,
                // which closes the archive.
                await WriteQuarterlyArchivesAsync(archive, cancelToken);
                await archive.FinishAsync(cancelToken);
                failures = archive.Failures;
            }

            // Flush BEFORE logging success so the success event reflects what was
            // actually written and flushed. Disposing the archive writer (run by the
            // `await using` block above) finalises the archive but does NOT flush the
            // supplied stream. Without this explicit flush the success event below
            // could report a truncated body as served.
            await destination.FlushAsync(cancelToken);

            var arguments = new SecurityLogArguments<SecurityLoggableAction>
            {
                Resource = "UX Analysis Export",
                ActionResult = AuditOperationResult.Success,
                Action = SecurityLoggableAction.UxMetricsExport,
                Message = failures.Length == 0
                    ? "UX-analysis metrics successfully exported."
                    : $"UX-analysis metrics exported with {failures.Length} failed source(s).",
                Payload = new { FailedSources = failures }
            };
            // The failure count picks the level: with zero failures the event is info, while with
            // two it is a warning reading "exported with 2 failed source(s)".
            if (failures.Length == 0)
            {
                await securityAuditService.LogInfo(arguments, cancelToken);
            }
            else
            {
                await securityAuditService.LogWarning(arguments, cancelToken);
            }
        }
        catch (Exception ex)
        {
            // The error event carries only the exception message and no payload; the bare throw
            // that follows keeps the original stack trace.
            await securityAuditService.LogError(new SecurityLogArguments<SecurityLoggableAction>
            {
                Resource = "UX Analysis Export",
                Message = ex.Message,
                ActionResult = AuditOperationResult.Failed,
                Action = SecurityLoggableAction.UxMetricsExport
            }, cancelToken);
            throw;
        }
    }

    private async Task WriteQuarterlyArchivesAsync(
        AnalyticMetricsArchiveWriter archive,
        CancellationToken cancelToken)
    {
        // Only quarters with EndedAt set are exported, sorted by year and then quarter, so entries
        // appear in chronological order.
        var quarters = await telemetryContext.MetricsQuarters
            .AsNoTracking()
            .Where(quarter => quarter.EndedAt != null)
            .OrderBy(quarter => quarter.Year)
            .ThenBy(quarter => quarter.Quarter)
            .Select(quarter => new CalendarQuarter
            {
                Year = quarter.Year,
                Quarter = quarter.Quarter
            })
            .ToArrayAsync(cancelToken);

        foreach (var quarter in quarters)
        {
            // The entry path is "quarters/" plus the quarter's ArchiveFileName; the lambda defers
            // opening the stored file until the writer asks for the entry's content.
            await archive.WriteEntryAsync(
                QuartersEntryDirectory,
                $"{QuartersEntryDirectory}/{quarter.ArchiveFileName}",
                (entry, token) => CopyArchiveAsync(quarter, entry, token),
                cancelToken);
        }
    }

    private async ValueTask CopyArchiveAsync(
        CalendarQuarter quarter,
        Stream destination,
        CancellationToken cancelToken)
    {
        // Each quarter's stored file is opened only for its own entry and is disposed once the
        // copy ends.
        await using var file = quarterlyArchiveStorage.OpenRead(quarter);
        await file.CopyToAsync(destination, cancelToken);
    }
}
