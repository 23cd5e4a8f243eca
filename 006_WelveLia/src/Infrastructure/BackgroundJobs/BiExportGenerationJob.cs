/*
 * Builds one BI export in the background. A Pending record is claimed by saving it as Processing.
 * The process traces are loaded and passed to BiExportCalculator, and the dataset is published
 * into tables keyed by the export number. The record is then saved as Ready with its fingerprint,
 * row count and duration, and a success audit event follows. Any exception during the build goes
 * to SaveFailureAsync, which reloads the record and marks it Failed. Every status save goes
 * through TrySaveAsync, which on a concurrency conflict tells the caller to stop.
 */
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Audit;
using WelveLia.AI.Services.BiExports;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Infrastructure.Ai.BiExports;
using WelveLia.Mining.Algorithms.BiExports;
using WelveLia.Mining.Models.BiExports;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System.Diagnostics;
using System.Text.Json;

namespace WelveLia.Infrastructure.BackgroundJobs;

/// <summary>Фоновое построение выгрузки. Генератор статуса не меняет — это делает только эта job или восстановление зависших.</summary>
public sealed class BiExportGenerationJob(
    AiDbContext aiDbContext,
    BiExportSources sources,
    IBusinessProcessTraceLoader traceLoader,
    BiExportTablePublisher publisher,
    IBusinessActivityAudit audit,
    IDateTimeProvider clock,
    ILogger<BiExportGenerationJob> logger)
{
    /// <summary>55P03 — lock_timeout, для админа это «журнал сейчас пишется; попробуйте через минуту».</summary>
    private const string LockTimeoutSqlState = "55P03";

    /// <summary>
    /// With zero attempts Hangfire does not re-run a run that throws; build errors are turned into
    /// a Failed status instead.
    /// </summary>
    [AutomaticRetry(Attempts = 0)]
    public async Task RunAsync(Guid exportId, CancellationToken cancellationToken) {
        BiExport? export = await aiDbContext.BiExports.FirstOrDefaultAsync(item => item.Id == exportId, cancellationToken);

        // A missing record, or any status other than Pending, ends the run without changes.
        if (export is null || export.Status is not BiExportStatus.Pending) {
            return;
        }

        export.Status = BiExportStatus.Processing;
        export.StartedAt = clock.UtcNow;
        // Processing is saved before any heavy work; false means a concurrency conflict, so the
        // run stops.
        bool processingSaved = await TrySaveAsync(export, cancellationToken);

        if (!processingSaved) {
            return;
        }

        // Read outside the try block so that both the success and the failure audit events carry
        // the process name.
        string? processName = await BiExportService.ProcessNameAsync(aiDbContext, export.BusinessProcessId, cancellationToken);
        Guid actorUserId = export.RequestedByUserId ?? Guid.Empty;
        // Started after the claim, so DurationMs covers fingerprinting, loading, calculation and
        // publishing.
        Stopwatch stopwatch = Stopwatch.StartNew();

        try {
            string fingerprint = await sources.FingerprintAsync(export.BusinessProcessId, cancellationToken);
            AI.Services.Ingestion.MergedTraces loaded = await traceLoader.LoadAsync(export.BusinessProcessId, cancellationToken);

            // A truncated trace set is never published partially; ErrorCodeOf maps this exception
            // to EventLogTooLarge.
            if (loaded.Truncated) {
                throw new EventLogTooLargeException();
            }

            // A JSON null gives an empty order, while malformed JSON throws and ends as
            // PublishFailed.
            string[] attributeOrder = JsonSerializer.Deserialize<string[]>(export.AttributeOrderJson) ?? [];
            BiExportDataset dataset = BiExportCalculator.Calculate(loaded.Traces, attributeOrder);
            long rows = await publisher.PublishAsync(export.Number, dataset, cancellationToken);

            export.Status = BiExportStatus.Ready;
            export.ErrorCode = null;
            export.CompletedAt = clock.UtcNow;
            export.PublishedAt = export.CompletedAt;
            export.PublishedSourceFingerprint = fingerprint;
            export.PublishedSchemaVersion = 1;
            export.RowsCount = rows;
            export.DurationMs = stopwatch.ElapsedMilliseconds;
            export.AttributeOrderJson = JsonSerializer.Serialize(dataset.AttributeOrder);

            // On a concurrency conflict the run returns without a success audit event.
            bool readySaved = await TrySaveAsync(export, cancellationToken);

            if (!readySaved) {
                return;
            }
        }
        catch (Exception exception) {
            logger.LogError(exception, "BiExport: генерация выгрузки {Number} процесса {BusinessProcessId} не удалась", export.Number, export.BusinessProcessId);
            // Passes the id rather than the tracked entity because the failure path clears the
            // change tracker and reloads the row.
            await SaveFailureAsync(exportId, export.Number, ErrorCodeOf(exception), stopwatch.ElapsedMilliseconds, processName, actorUserId);

            return;
        }

        // Sits outside the try block, so an audit error does not become a Failed status; RowsCount
        // and DurationMs were set on the Ready path, so the null-forgiving reads hold.
        await audit.RecordAsync(
            BusinessAuditEvent.BiExportGenerated(export.BusinessProcessId, processName, export.Number, actorUserId, export.RowsCount!.Value, export.DurationMs!.Value, true),
            cancellationToken);
    }

    /// <summary>Записывает статус failed и событие аудита; ошибки записи только логируются.</summary>
    private async Task SaveFailureAsync(Guid exportId, long number, BiExportError errorCode, long durationMs, string? processName, Guid actorUserId) {
        // Only DbUpdateException, NpgsqlException (PostgresException included) and
        // InvalidOperationException are logged and swallowed; other errors leave the method.
        try {
            // Clearing drops the Ready values still tracked from the failed attempt, so only the
            // Failed fields get written.
            aiDbContext.ChangeTracker.Clear();
            BiExport? export = await aiDbContext.BiExports.FirstOrDefaultAsync(item => item.Id == exportId);

            if (export is null) {
                // The record was deleted during generation, so the tables published under its
                // number are dropped.
                await publisher.DropAsync(number, default);

                return;
            }

            export.Status = BiExportStatus.Failed;
            export.ErrorCode = errorCode;
            export.CompletedAt = clock.UtcNow;
            export.DurationMs = durationMs;

            bool saved = await TrySaveAsync(export);

            if (!saved) {
                return;
            }

            await audit.RecordAsync(
                BusinessAuditEvent.BiExportGenerated(export.BusinessProcessId, processName, export.Number, actorUserId, 0, durationMs, false, errorCode), default);
        }
        catch (Exception exception) when (exception is DbUpdateException or NpgsqlException or InvalidOperationException) {
            logger.LogError(exception, "BiExport: не удалось записать ошибку генерации выгрузки {ExportId}", exportId);
        }
    }

    /// <summary>Сохраняет процессные изменения; при конкурентном удалении экземпляра чистит таблицы.</summary>
    private async Task<bool> TrySaveAsync(BiExport export, CancellationToken cancellationToken = default) {
        try {
            await aiDbContext.SaveChangesAsync(cancellationToken);

            return true;
        }
        catch (DbUpdateConcurrencyException) {
            // AsNoTracking queries the database directly, ignoring the tracked copy whose save
            // just failed.
            bool stillExists = await aiDbContext.BiExports.AsNoTracking().AnyAsync(item => item.Id == export.Id, cancellationToken);

            if (!stillExists) {
                logger.LogInformation("BiExport: выгрузка {Number} удалена во время генерации — таблицы убираются", export.Number);
                // If the row still exists the tables are kept; in both cases false tells the
                // caller to stop.
                await publisher.DropAsync(export.Number, cancellationToken);
            }

            return false;
        }
    }

    private sealed class EventLogTooLargeException(): Exception("Event log exceeds 5000000 events");

    /// <summary>
    /// Example: a PostgresException with SqlState 55P03 gives PublishLockTimeout, and one with any
    /// other SqlState gives PublishFailed.
    /// </summary>
    private static BiExportError ErrorCodeOf(Exception exception) => exception switch {
        EventLogTooLargeException => BiExportError.EventLogTooLarge,
        PostgresException { SqlState: LockTimeoutSqlState } => BiExportError.PublishLockTimeout,
        _ => BiExportError.PublishFailed
    };
}
