/*
 * Moves one ingestion job through its stages: it reads the spooled upload from disk, hashes it,
 * streams parsed rows in chunks into a materializer session, then checks quality in the event
 * store and optionally starts discovery. RunAsync loads the job and its request from the database,
 * links host shutdown with a per-job cancellation token, and hands off to RunStagesAsync.
 * RunStagesAsync skips stages the job has already passed, so an interrupted job resumes from its
 * saved stage. Every stage ends with ValidateAndLaunchAsync and then LaunchAsync, which write
 * status and warnings through a shared progress reporter that wraps the same tracked job entity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using System.Security.Cryptography;
using WelveLia.AI.Services.Audit;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Graph;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Фоновый раннер загрузки event log. Потоковый конвейер под ограниченную память:
/// спул с диска → чанки → ClickHouse. Файл и строки никогда не материализуются целиком.
/// Накопленных между стадиями данных в памяти нет — следующая стадия читает ClickHouse,
/// поэтому ремонт после обрыва возможен с любой стадии: параметры задачи лежат в БД,
/// файл — на диске, результат стадии — в ClickHouse.
/// </summary>
public sealed class EventLogIngestionRunner(
    AiDbContext dbContext,
    IServiceScopeFactory scopeFactory,
    EventLogCsvParser csvParser,
    EventLogExcelParser excelParser,
    IIngestionService ingestionService,
    IDiscoveryLauncher discoveryLauncher,
    IOcelEventStore ocelEventStore,
    IOcelMaterializer ocelMaterializer,
    IEventLogSpool spool,
    IngestionCancellationRegistry cancellationRegistry,
    ILogger<EventLogIngestionRunner> logger,
    IObjectTypeColumnUpserter? objectTypeUpserter = null,
    IBusinessActivityAudit? businessAudit = null)
{
    /// <summary>
    /// Размер чанка записи: 100 000 событий — десятки МБ даже с крупными атрибутами.
    /// </summary>
    public const int WriteChunkRows = 100_000;

    /// <summary>
    /// Выполняет задачу по стадиям. Уже завершённые стадии пропускаются — это
    /// фоновый ремонт после обрыва. Единственное исключение наружу — отмена:
    /// к этому моменту задача уже переведена в <c>Cancelled</c>, а при остановке
    /// хоста возвращена в <c>Pending</c>.
    /// </summary>
    public async Task<IngestionJobSnapshot> RunAsync(Guid jobId, CancellationToken shutdown)
    {
        // Declared before the try block so the generic catch can still mark the job failed if an
        // exception happens after the job is loaded.
        IngestionJob? job = null;
        // Tells the outer filter that the inner catch has already handled this cancellation, so it
        // is rethrown rather than recorded as a failure.
        var cancelledByToken = false;
        try
        {
            job = await dbContext.IngestionJobs.FindAsync([jobId], shutdown);
            if (job == null)
            {
                logger.LogWarning("Задача загрузки {JobId} не найдена — пропуск", jobId);
                // A missing job returns an empty snapshot that carries only the id, so callers get
                // no exception.
                return IngestionJobSnapshot.From(new IngestionJob { Id = jobId });
            }

            // Jobs that are no longer in an active status are not run again; the caller receives
            // their current persisted snapshot.
            if (!IngestionJobSnapshot.ActiveStatuses.Contains(job.Status))
                return await IngestionProgressReporter.LoadAsync(dbContext, jobId, shutdown);

            // A null parse result means the stored request is unusable; the generic catch below
            // turns the thrown exception into a Failed status.
            var request = IngestionJobRequest.Parse(job.RequestJson)
                          ?? throw new InvalidOperationException("У задачи загрузки нет параметров");
            using var reporter = new IngestionProgressReporter(
                dbContext, job, logger, cancellationRegistry, shutdown);
            // Warnings saved by an earlier interrupted run are restored, so a resumed run adds to
            // them instead of losing them.
            reporter.SetWarnings(IngestionProgressReporter.DeserializeWarnings(job.WarningsJson));

            // The linked token fires on host shutdown or on a cancellation registered for this job
            // id, and both lead to the same catch below.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdown, cancellationRegistry.Register(jobId));
            var cancellationToken = cancellation.Token;

            try
            {
                return await RunStagesAsync(job, request, reporter, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Setting the flag before any awaits means a later OperationCanceledException from
                // the status writes still passes the outer filter and is rethrown.
                cancelledByToken = true;
                if (shutdown.IsCancellationRequested)
                {
                    // Остановка хоста: задача возвращается в очередь и продолжится с текущей стадии.
                    await reporter.StageAsync(job.Stage, CancellationToken.None,
                        item => item.Status = IngestionStatus.Pending);
                    throw;
                }

                // Partial events are removed before the job becomes Cancelled; a cancelled job is
                // not resumed, so they would otherwise stay behind.
                await DiscardPartialDataAsync(job, job.Stage);
                await reporter.StageAsync(job.Stage, shutdown, item =>
                {
                    item.Status = IngestionStatus.Cancelled;
                    item.SpoolId = null;
                    item.CompletedAt = DateTime.UtcNow;
                });
                logger.LogInformation("Загрузка {JobId} отменена", jobId);
                throw;
            }
            finally
            {
                // The registration is released on every exit path, so this job id no longer
                // receives cancellations after the run ends.
                cancellationRegistry.Complete(jobId);
                cancellation.Dispose();
            }
        }
        catch (OperationCanceledException) when (cancelledByToken || shutdown.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Свой catch, а не AiRequestExecutor.WithCancellation: тот ловит и
            // OperationCanceledException, а отмена на этом этапе уже доведена до
            // терминального статуса и должна пробрасываться наружу без трактовки ошибки.
            var reason = IngestionErrorNormalizer.Normalize(ex);
            // An OperationCanceledException that matched neither token filter also ends up here
            // and is recorded as a failure.
            logger.LogError(ex, "Загрузка event log {JobId} упала: {Error}", jobId, reason);
            try
            {
                // When the job row could not be loaded, no status is written and only the reload
                // below runs.
                if (job != null)
                {
                    await DiscardPartialDataAsync(job, job.Stage);
                    // The first reporter went out of scope with the inner try, so a new one is
                    // created here to write the Failed status.
                    using var progress = new IngestionProgressReporter(dbContext, job, logger, cancellationRegistry);
                    await progress.StageAsync(job.Stage, shutdown, item =>
                    {
                        item.Status = IngestionStatus.Failed;
                        item.Error = reason;
                        item.SpoolId = null;
                        item.CompletedAt = DateTime.UtcNow;
                    });
                }
            }
            catch (Exception statusEx)
            {
                // A failure while writing the status is only logged, so the caller still gets the
                // reloaded snapshot.
                logger.LogError(statusEx, "Не удалось записать статус ошибки загрузки {JobId}", jobId);
            }

            // Errors do not escape; the caller reads the outcome from the returned snapshot's
            // status and error.
            return await IngestionProgressReporter.LoadAsync(dbContext, jobId, shutdown);
        }
    }

    private async Task<IngestionJobSnapshot> RunStagesAsync(
        IngestionJob job,
        IngestionJobRequest request,
        IngestionProgressReporter reporter,
        CancellationToken cancellationToken)
    {
        var fileName = request.FileName;
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        // For example, FileName "orders.csv" with no ProcessName and a blank SourceSystemTag gives
        // "orders" for both the name and the tag.
        var resolvedName = request.ProcessName ?? baseName;
        var resolvedTag = string.IsNullOrWhiteSpace(request.SourceSystemTag)
            ? baseName
            : request.SourceSystemTag;
        var userId = job.UploadedByUserId
                     ?? throw new InvalidOperationException("У задачи загрузки нет пользователя");

        // Стадии разбираем в обратном порядке: уже сделанные пропускаются.

        if (job.Stage >= IngestionStage.Launching)
            return await LaunchAsync(job, request, reporter, resolvedName, userId, cancellationToken);

        // On resume at Validating the file is not read again, because the events are already in
        // the store; warnings come from the saved job.
        if (job.Stage == IngestionStage.Validating)
        {
            var savedWarnings = IngestionProgressReporter.DeserializeWarnings(job.WarningsJson);
            return await ValidateAndLaunchAsync(job, request, reporter, resolvedName, userId, savedWarnings, cancellationToken);
        }

        // Parsing / Writing (в том числе после обрыва): источник — спул с диска.
        if (job.SpoolId == null || !spool.Exists(job.SpoolId))
            throw new InvalidOperationException(
                "Файл загрузки не сохранился на сервере — загрузите его ещё раз");

        // Parsing is recorded before the spool is opened, so an interruption from this point on
        // resumes here and its partial data is discarded.
        await reporter.StageAsync(IngestionStage.Parsing, cancellationToken);

        await using var stream = spool.OpenRead(job.SpoolId);

        // Хеш содержимого — для повторной загрузки (проверка/подтверждение в API).
        var hashBytes = await SHA256.HashDataAsync(stream, cancellationToken);
        // The SHA-256 bytes are turned into lowercase hex, 64 characters, so the hash compares as
        // a plain string.
        var contentHash = Convert.ToHexString(hashBytes).ToLowerInvariant();
        // Hashing reads the stream to its end; it is rewound so the row reader starts at byte
        // zero, which requires a seekable spool stream.
        stream.Position = 0;

        // При замене проверка на дубликат пропускается: тот же файл перезаписывает данные процесса.
        var duplicateJobId = request.ReplaceExisting
            ? null
            : await ingestionService.FindCompletedJobIdByContentHashAsync(
                job.BusinessProcessId, contentHash, cancellationToken);

        // A completed job with the same content skips ingestion entirely. The job's own id is
        // excluded so its own earlier hash does not count as a duplicate.
        if (duplicateJobId != null && duplicateJobId != job.Id)
        {
            DeleteSpool(job.SpoolId);
            // The duplicate is still audited as a successful upload, with zero events and zero
            // traces.
            await AuditAsync(job, request, 0, 0, success: true, error: null, cancellationToken);
            return await reporter.FinishAsync(item =>
            {
                item.Status = IngestionStatus.Completed;
                item.Stage = IngestionStage.Done;
                item.ContentHash = contentHash;
                item.SpoolId = null;
                item.CompletedAt = DateTime.UtcNow;
                item.WarningsJson = IngestionProgressReporter.SerializeWarnings(
                    ["Файл с таким содержимым уже был загружен ранее — повторная загрузка пропущена, события не дублированы."]);
            }, true, cancellationToken);
        }

        // The hash is stored before rows are written, so a later upload of the same file can find
        // it once this job completes.
        await SetContentHashAsync(job.Id, contentHash, cancellationToken);

        using var reader = OpenRows(stream, fileName, request.Mapping);
        var warnings = new List<string>();

        // Object-type columns are upserted only when the mapping names some and an upserter is
        // registered; their warnings come before the parser's warnings.
        if (request.Mapping?.ObjectColumns is { Count: > 0 } userObjectColumns && objectTypeUpserter != null)
        {
            var upsertResult = await objectTypeUpserter.UpsertAsync(
                job.BusinessProcessId, userObjectColumns, resolvedTag, userId, cancellationToken);
            warnings.AddRange(upsertResult.Warnings);
        }

        await reporter.StageAsync(IngestionStage.Writing, cancellationToken);

        // При возобновлении записи этой же прерванной задачи удаляются, чтобы события не задвоились.
        if (job.Stage >= IngestionStage.Parsing)
            await ocelEventStore.DeleteByIngestionJobAsync(job.BusinessProcessId, job.Id, cancellationToken);
        await using var session = await ocelMaterializer.BeginAsync(
            job.BusinessProcessId, resolvedTag, job.Id, cancellationToken);

        var bytesTotal = job.BytesTotal;
        // ReadRows is a synchronous enumerator, so each progress report blocks on the async
        // reporter on the reading thread.
        var progress = new SynchronousProgress<ParseProgress>(value =>
            reporter.ReadProgressAsync(value, bytesTotal, cancellationToken).GetAwaiter().GetResult());

        // At most one chunk of rows is held in memory at a time, which keeps memory use bounded
        // regardless of file size.
        var chunk = new List<EventLogRow>(WriteChunkRows);
        foreach (var row in reader.ReadRows(progress, cancellationToken))
        {
            chunk.Add(row);
            if (chunk.Count >= WriteChunkRows)
            {
                await session.WriteAsync(chunk, cancellationToken);
                await reporter.WritingAsync(session.EventsWritten, cancellationToken);
                // A new list is created instead of clearing the old one, so the list just passed
                // to WriteAsync is not changed afterwards.
                chunk = new List<EventLogRow>(WriteChunkRows);
            }
        }

        // The remainder is flushed here; for example, 250,000 rows give two full chunks inside the
        // loop and 50,000 rows here.
        if (chunk.Count > 0)
            await session.WriteAsync(chunk, cancellationToken);

        var materialized = await session.CompleteAsync(cancellationToken);
        // The final count comes from the materializer's result, not from counting rows locally.
        await reporter.WritingAsync(materialized.Events, cancellationToken);

        // Parser warnings are added only after the enumeration has finished.
        warnings.AddRange(reader.Warnings);
        reporter.SetWarnings(warnings);

        return await ValidateAndLaunchAsync(job, request, reporter, resolvedName, userId, warnings, cancellationToken);
    }

    /// <summary>
    /// Стадия валидации качества: сводка ClickHouse, пустота — ошибка, предупреждения
    /// — накапливаемый список. Вынесено из RunStagesAsync, чтобы возобновление загрузки
    /// с состоянием стадии Validating не требовало повторного чтения файла.
    /// </summary>
    private async Task<IngestionJobSnapshot> ValidateAndLaunchAsync(
        IngestionJob job,
        IngestionJobRequest request,
        IngestionProgressReporter reporter,
        string resolvedName,
        Guid userId,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        await reporter.StageAsync(IngestionStage.Validating, cancellationToken);
        var quality = await ocelEventStore.GetIngestionQualityAsync(
            job.BusinessProcessId, job.Id, cancellationToken);
        // An empty result throws, and RunAsync records it as the job's error.
        if (IngestionQualityWarnings.IsEmpty(quality))
            throw new InvalidOperationException("Event log пуст: не содержит ни одного trace");

        warnings.AddRange(IngestionQualityWarnings.Build(quality));
        reporter.SetWarnings(warnings);

        // With replacement, old data is removed only after the new events have passed the empty
        // check; if ingestion fails earlier, the process keeps its previous data.
        if (request.ReplaceExisting)
        {
            // Старые данные удаляются только здесь, когда новые проверены и записаны.
            await ocelEventStore.DeleteEventsNotInJobsAsync(
                job.BusinessProcessId, [job.Id], cancellationToken);
            // Every other job of the business process is deleted; the current job id is passed so
            // it is kept.
            await ingestionService.DeleteJobsByBusinessProcessAsync(
                job.BusinessProcessId, cancellationToken, job.Id);
            await ocelEventStore.UpsertObjectsFromLinksAsync(
                job.BusinessProcessId, job.Id, cancellationToken);
        }

        // Counts from the store are clamped to fit int; for example, 3,000,000,000 events becomes
        // 2,147,483,647, while EventsWritten keeps the full value.
        var events = (int)Math.Min(quality.Events, int.MaxValue);
        var cases = (int)Math.Min(quality.Cases, int.MaxValue);
        await reporter.StageAsync(IngestionStage.Launching, cancellationToken, item =>
        {
            item.Status = IngestionStatus.Completed;
            item.CompletedAt = DateTime.UtcNow;
            item.EventsReceived = events;
            item.EventsWritten = quality.Events;
            item.CasesCount = cases;
            item.SpoolId = null;
        });

        // These local fields are updated because LaunchAsync reads EventsWritten and CasesCount
        // from the job for the audit and the log.
        DeleteSpool(job.SpoolId);
        job.SpoolId = null;
        job.CasesCount = cases;
        job.EventsWritten = quality.Events;

        return await LaunchAsync(job, request, reporter, resolvedName, userId, cancellationToken);
    }

    private async Task<IngestionJobSnapshot> LaunchAsync(
        IngestionJob job,
        IngestionJobRequest request,
        IngestionProgressReporter reporter,
        string resolvedName,
        Guid userId,
        CancellationToken cancellationToken)
    {
        // Avoids a second Launching status write when ValidateAndLaunchAsync has just recorded it.
        if (reporter.Stage != IngestionStage.Launching)
            await reporter.StageAsync(IngestionStage.Launching, cancellationToken);

        Guid? contextId = null;
        string? launchWarning = null;
        // Discovery runs only if requested. Its failure becomes a warning and the job still
        // finishes Completed; cancellation is excluded and propagates.
        if (request.LaunchDiscovery)
        {
            try
            {
                var context = await discoveryLauncher.StartDiscoveryFromIngestionAsync(
                    job.Id, job.BusinessProcessId, userId,
                    DiscoveryTriggerSource.ManualUpload, resolvedName, cancellationToken);
                contextId = context.Id;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Данные уже загружены — сбой запуска прогона не откатывает загрузку.
                logger.LogError(ex, "Прогон после загрузки {JobId} не запущен", job.Id);
                launchWarning = $"Прогон не запущен: {IngestionErrorNormalizer.Normalize(ex)}";
            }
        }

        // The count is clamped again for the audit's int parameter, and a missing case count is
        // audited as 0.
        var eventsForAudit = (int)Math.Min(job.EventsWritten, int.MaxValue);
        await AuditAsync(job, request, eventsForAudit, job.CasesCount ?? 0,
            success: true, error: null, cancellationToken);

        logger.LogInformation(
            "Загрузка завершена: JobId={JobId} BusinessProcessId={BusinessProcessId} ContextId={ContextId} Events={Events} Cases={Cases}",
            job.Id, job.BusinessProcessId, contextId, job.EventsWritten, job.CasesCount);

        return await reporter.FinishAsync(item =>
        {
            item.Status = IngestionStatus.Completed;
            // ??= keeps the completion time already set at validation; only the duplicate-free
            // resume paths without one get a new time here.
            item.CompletedAt ??= DateTime.UtcNow;
            item.Stage = IngestionStage.Done;
            item.DiscoveryContextId = contextId;
            item.SpoolId = null;
            if (launchWarning != null)
            {
                // The launch warning is appended to the warnings already stored, instead of
                // replacing them.
                var warnings = IngestionProgressReporter.DeserializeWarnings(item.WarningsJson);
                warnings.Add(launchWarning);
                item.WarningsJson = IngestionProgressReporter.SerializeWarnings(warnings);
            }
        }, true, cancellationToken);
    }

    /// <summary>
    /// Открывает чтение строк по формату файла; неподдерживаемый формат — внятная
    /// ошибка пользователю.
    /// </summary>
    private EventLogRowReader OpenRows(Stream stream, string fileName, ColumnMapping? mapping)
    {
        // Unsupported file names throw here, before any rows are read.
        var format = EventLogFormats.ResolveOrThrow(fileName, csvParser, excelParser);
        return format.OpenRows(stream, mapping);
    }

    /// <summary>
    /// Обрыв на Parsing/Writing оставляет частично записанные события — их нельзя
    /// возобновлять частями, только удалить перед повторным прохождением стадии.
    /// </summary>
    private async Task DiscardPartialDataAsync(IngestionJob job, IngestionStage stage)
    {
        // Only Parsing and Writing leave partial rows behind; other stages return without touching
        // the store.
        if (stage is not (IngestionStage.Parsing or IngestionStage.Writing))
            return;

        try
        {
            // CancellationToken.None is used because this runs after cancellation, and the cleanup
            // must not be aborted by the same token.
            await ocelEventStore.DeleteByIngestionJobAsync(
                job.BusinessProcessId, job.Id, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A failed delete is only logged, so the caller can still write the terminal status.
            logger.LogWarning(ex, "Частичные данные задачи {JobId} в сторе не удалены", job.Id);
        }
    }

    /// <summary>
    /// Сохранение хеша содержимого отдельным скоупом — коммит без дёргания change
    /// tracker'а долго бегущего скоупа стадии.
    /// </summary>
    private async Task SetContentHashAsync(Guid jobId, string contentHash, CancellationToken cancellationToken)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        // The context comes from a new scope, so only the hash is saved and the long-lived
        // context's tracked changes are not committed with it.
        var scopedContext = scope.ServiceProvider.GetService<AiDbContext>();
        // With no context or no job row, the hash is silently not stored and ingestion continues.
        if (scopedContext == null)
            return;
        var scopedJob = await scopedContext.IngestionJobs.FindAsync([jobId], cancellationToken);
        if (scopedJob == null)
            return;
        scopedJob.ContentHash = contentHash;
        await scopedContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Удаление спула — с защитой: ошибка удаления файла не роняет загрузку.</summary>
    private void DeleteSpool(string? spoolId)
    {
        if (spoolId == null)
            return;
        try
        {
            spool.Delete(spoolId);
        }
        catch (IOException ex)
        {
            logger.LogWarning(ex, "Спул {SpoolId} не удалён", spoolId);
        }
    }

    private async Task AuditAsync(
        IngestionJob job,
        IngestionJobRequest request,
        int events,
        int traces,
        bool success,
        string? error,
        CancellationToken cancellationToken)
    {
        // Auditing is optional; without a registered audit service, nothing is recorded.
        if (businessAudit == null)
            return;
        // The name uses the same fallback as resolvedName, and a missing uploader is recorded as
        // Guid.Empty.
        await businessAudit.RecordAsync(BusinessAuditEvent.EventLogUploaded(
            job.BusinessProcessId,
            request.ProcessName ?? Path.GetFileNameWithoutExtension(request.FileName),
            job.UploadedByUserId ?? Guid.Empty,
            events,
            traces,
            request.ReplaceExisting,
            success,
            error), cancellationToken);
    }

    /// <summary>
    /// Прогресс стадии разбора — синхронный обработчик, вызываемый прямо в потоке чтения.
    /// </summary>
    private sealed class SynchronousProgress<T>(Action<T> handler) : IProgress<T>
    {
        /// <summary>
        /// The handler runs inline on the caller's thread, unlike Progress&lt;T&gt;, which posts to
        /// a captured synchronization context.
        /// </summary>
        public void Report(T value) => handler(value);
    }
}
