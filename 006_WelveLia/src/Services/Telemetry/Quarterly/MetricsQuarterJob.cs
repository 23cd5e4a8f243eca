/*
 * Records user-action counters when a calendar quarter starts, then closes each ended quarter by
 * writing an archive and marking its row closed. At close, the job takes a fresh snapshot, works
 * out the delta from the start snapshot, writes an archive with the delta and the other analytic
 * sources, and writes an audit entry. The MetricsQuarters table holds the shared state: one row
 * per Year and Quarter, and a null EndedAt means the quarter is still open.
 * EnsureQuarterStartedAsync closes any ended open quarters before it starts the current one. The
 * six-field cron strings fire at 00:00:00 on the first day of January, April, July and October,
 * and at 23:59:59 on the last day of March, June, September and December.
 */
using System.IO.Compression;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Telemetry;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Models.Enums;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources;
using WelveLia.Application.Interfaces.Core.Utilits;

namespace WelveLia.Services.Telemetry.Quarterly;

/// <summary>
/// Ежеквартальное фиксирование UX-метрик: на старте квартала снимок, на конце архив.
/// </summary>
internal sealed class MetricsQuarterJob(
    TelemetryDbContext telemetryContext,
    IEnumerable<IAnalyticMetricsSource> sources,
    IQuarterlyMetricsArchiveStorage archiveStorage,
    ISecurityAuditService securityAuditService,
    IDateTimeProvider dateTimeProvider,
    ILogger<MetricsQuarterJob> logger)
{
    public const string EndRecurringJobId = "MetricsQuarter.End";
    public const string StartRecurringJobId = "MetricsQuarter.Start";

    /// <summary>Cron запуска в первый день квартала.</summary>
    public const string StartCron = "0 0 0 1 1,4,7,10 *";

    /// <summary>Cron запуска в последний день квартала.</summary>
    public const string EndCron = "59 59 23 L 3,6,9,12 *";

    /// <summary>
    /// Допуск на границу квартала.
    /// </summary>
    private static readonly TimeSpan EndTolerance = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Страховочный запуск при подъёме хоста: разовая задача не пережила перезапуск.
    /// </summary>
    public async Task EnsureQuarterStartedAsync(CancellationToken cancellationToken)
    {
        // The local Now picks the quarter, while the stored timestamps use UtcNowOffset.
        var now = dateTimeProvider.Now;
        var current = CalendarQuarter.FromDate(now);

        // If the current quarter already has a row, nothing is closed or started here.
        if (await IsStartedAsync(current, cancellationToken))
            return;

        /* Сначала закрыть незакрытые кварталы, затем открыть текущий. */
        await EndQuarterAsync(cancellationToken);

        // StartQuarterAsync repeats the same check, so this call does no harm if the quarter is
        // already started.
        await StartQuarterAsync(cancellationToken);
    }

    /// <summary>
    /// Фиксация снимка на старт квартала.
    /// </summary>
    public async Task StartQuarterAsync(CancellationToken cancellationToken)
    {
        var now = dateTimeProvider.Now;
        var current = CalendarQuarter.FromDate(now);

        // The check keeps one row per Year and Quarter, so a second run in the same quarter
        // returns here.
        if (await IsStartedAsync(current, cancellationToken))
            return;

        // The quarter that holds the tick just before the current start is the previous one, for
        // example Q1 2025 gives Q4 2024.
        var previous = CalendarQuarter.FromDate(current.Start.AddTicks(-1));
        // Both lookups run before the new row is added, so the new row does not count; on the very
        // first run hasAnyQuarter is false and no gap is reported.
        var hasAnyQuarter = await telemetryContext.MetricsQuarters.AnyAsync(cancellationToken);
        var previousIsStarted = await IsStartedAsync(previous, cancellationToken);

        telemetryContext.MetricsQuarters.Add(new MetricsQuarter
        {
            Year = current.Year,
            Quarter = current.Quarter,
            StartedAt = dateTimeProvider.UtcNowOffset,
            StartSnapshot = await TakeSnapshotAsync(cancellationToken)
        });

        // The row is saved before the audit call, so the snapshot is kept even if the audit call
        // throws.
        await telemetryContext.SaveChangesAsync(cancellationToken);

        logger.LogInformation("Квартал UX-метрик {Quarter} начат", current);

        // Other rows exist but the previous quarter has none, so it has no start snapshot and no
        // delta; only the quarter just before is checked.
        if (hasAnyQuarter && !previousIsStarted)
        {
            await securityAuditService.LogError(new SecurityLogArguments<SecurityLoggableAction>
            {
                Action = SecurityLoggableAction.UxMetricsQuarterCreation,
                ActionResult = AuditOperationResult.Failed,
                Subject = AuditSubject.System,
                Resource = previous.ArchiveFileName,
                Message = $"Квартал {previous} пропущен: нет снимка метрик на его начало.",
                Payload = new { Quarter = previous.ToString() }
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Закрывает все старые незакрытые аналитические кварталы, пропуская верхнюю границу.
    /// </summary>
    public async Task EndQuarterAsync(CancellationToken cancellationToken)
    {
        // A quarter whose End falls within one minute after now counts as ended, so the 23:59:59
        // cron run can close the quarter it runs in.
        var threshold = dateTimeProvider.Now + EndTolerance;

        // Open quarters are loaded oldest first, so archives are closed in time order.
        var openQuarters = await telemetryContext.MetricsQuarters
            .Where(quarter => quarter.EndedAt == null)
            .OrderBy(quarter => quarter.Year)
            .ThenBy(quarter => quarter.Quarter)
            .ToArrayAsync(cancellationToken);

        foreach (var entity in openQuarters)
        {
            var quarter = new CalendarQuarter(entity.Year, entity.Quarter);

            // This skips open quarters that have not ended yet, most often the current one.
            if (quarter.End > threshold)
                continue;

            // Each quarter saves on its own; if one throws, the ones before it stay closed and the
            // later ones stay open.
            await this.CloseQuarterAsync(quarter, entity, cancellationToken);
        }
    }

    private async Task CloseQuarterAsync(
        CalendarQuarter quarter,
        MetricsQuarter entity,
        CancellationToken cancellationToken)
    {
        // Counters are read when the close runs, so a quarter closed late by the startup path
        // includes activity up to that moment.
        var endCounters = await this.TakeSnapshotAsync(cancellationToken);
        var delta = UserActionsQuarterDelta.Calculate(entity.StartSnapshot, endCounters);
        // The archive is written before EndedAt is set, so if writing throws, the quarter stays
        // open and the next run tries it again.
        var failures = await this.WriteArchiveAsync(quarter, delta, cancellationToken);

        var archivePath = archiveStorage.GetPath(quarter);

        entity.EndedAt = dateTimeProvider.UtcNowOffset;
        entity.EndSnapshot = endCounters;

        await telemetryContext.SaveChangesAsync(cancellationToken);

        await this.LogQuarterClosedAsync(quarter, archivePath, delta, failures, cancellationToken);
    }

    /// <summary>
    /// Пишет архив квартала; при сбое на любом шаге недописанный файл удаляется.
    /// </summary>
    private async Task<AnalyticMetricsArchiveWriter.SourceFailure[]> WriteArchiveAsync(
        CalendarQuarter quarter,
        UserActionsQuarterDelta delta,
        CancellationToken cancellationToken)
    {
        // On any exception the part-written file is removed and the error is rethrown, so the
        // caller skips the save.
        try
        {
            await using var file = archiveStorage.OpenWrite(quarter);
            await using var archive = new AnalyticMetricsArchiveWriter(file, logger);

            // Single throws unless exactly one UserActionsMetricsSource is registered; the archive
            // is then deleted by the catch below.
            var userActions = sources.OfType<UserActionsMetricsSource>().Single();
            await archive.WriteEntryAsync(
                userActions.Name,
                Path.ChangeExtension(userActions.Name, userActions.Extension),
                (destination, token) => WriteUserActionsAsync(destination, delta, token),
                cancellationToken);
            // The other sources go through the writer, which gathers its per-source failures in
            // Failures for the audit payload.
            await archive.WriteSourcesAsync(sources.Where(source => source is not UserActionsMetricsSource), cancellationToken);
            // Finishing comes before the disposals at the end of the block.
            await archive.FinishAsync(cancellationToken);

            return archive.Failures;
        }
        catch
        {
            archiveStorage.Delete(quarter);

            throw;
        }
    }

    private static async ValueTask WriteUserActionsAsync(
        Stream destination,
        UserActionsQuarterDelta delta,
        CancellationToken cancellationToken)
    {
        // The CSV holds one row per usage in the delta; an empty delta gives a CSV with no data
        // rows.
        await using var writer = await UserActionsCsvWriter.CreateAsync(destination, cancellationToken);

        foreach (var usage in delta.Usages)
            writer.WriteRow(usage.ClientId, usage.UserHash, usage.ActionName, usage.Count.ToString(), usage.UpdatedOn);

        // Flushing happens before the writer is disposed at the end of the method.
        await writer.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Запись в истории закрытия: info — без аномалий и сбоев, warning — есть аномалии или
    /// источник аналитики дал сбой.
    /// </summary>
    private Task LogQuarterClosedAsync(
        CalendarQuarter quarter,
        string archivePath,
        UserActionsQuarterDelta delta,
        AnalyticMetricsArchiveWriter.SourceFailure[] failures,
        CancellationToken cancellationToken)
    {
        var anomalies = delta.Anomalies;

        // Discrepancies go only to the application log; the audit payload carries just their
        // count.
        if (delta.Discrepancies.Length > 0)
        {
            logger.LogWarning(
                "Квартал {Quarter}: {Count} счётчиков есть в снимке на начало, но нет на конец",
                quarter, delta.Discrepancies.Length);
        }

        var entry = new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.UxMetricsQuarterCreation,
            ActionResult = AuditOperationResult.Success,
            Subject = AuditSubject.System,
            Resource = quarter.ArchiveFileName,
            Message = $"Архив UX-метрик за {quarter} сформирован.",
            Payload = new
            {
                Quarter = quarter.ToString(),
                ArchivePath = archivePath,
                UsagesCount = delta.Usages.Length,
                IsEmpty = delta.Usages.Length == 0,
                Anomalies = anomalies,
                DiscrepanciesCount = delta.Discrepancies.Length,
                FailedSources = failures
            }
        };

        // The entry becomes a warning when there are anomalies or failed sources; discrepancies
        // alone keep it at info.
        return anomalies.Length > 0 || failures.Length > 0
            ? securityAuditService.LogWarning(entry, cancellationToken)
            : securityAuditService.LogInfo(entry, cancellationToken);
    }

    private Task<bool> IsStartedAsync(CalendarQuarter quarter, CancellationToken cancellationToken)
    {
        return telemetryContext.MetricsQuarters.AnyAsync(
            entity => entity.Year == quarter.Year && entity.Quarter == quarter.Quarter,
            cancellationToken);
    }

    /// <summary>
    /// The whole UserActions table is projected into untracked counters, which serve as the start
    /// or end snapshot.
    /// </summary>
    private Task<List<UserActionCounter>> TakeSnapshotAsync(CancellationToken cancellationToken)
    {
        return telemetryContext.UserActions
            .AsNoTracking()
            .Select(action => new UserActionCounter(action.ClientId, action.UserHash, action.ActionName, action.Count, action.UpdatedOn))
            .ToListAsync(cancellationToken);
    }
}
