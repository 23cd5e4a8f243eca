/*
 * Takes an event log file uploaded by a user, spools it and creates an ingestion job for it, then
 * either leaves the job Pending for the background worker or runs it inside the request.
 * EnqueueAsync and RunNowAsync both go through CreateJobAsync, which checks the format and the
 * user, saves the spool entry, creates the job and records an optional audit event. Both methods
 * end by reading the job back from the database as a snapshot. RunNowAsync falls back to the queue
 * when the stored byte total exceeds MaxInlineBytes. PreviewAsync creates no job: it only sniffs
 * columns and sample rows and tries to auto-detect a column mapping.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.HostedServices;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Audit;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Ручная загрузка журнала через UI: спулинг файла и постановка заявки в очередь
/// либо немедленная обработка.
/// </summary>
public sealed class ManualUploadService : IManualUploadService
{
    private readonly AiDbContext dbContext;
    private readonly EventLogCsvParser csvParser;
    private readonly EventLogExcelParser excelParser;
    private readonly IIngestionService ingestionService;
    private readonly IEventLogSpool spool;
    private readonly IIngestionJobQueue queue;
    private readonly IngestionJobClaimer claimer;
    private readonly EventLogIngestionRunner runner;
    private readonly IOptions<IngestionWorkerOptions> workerOptions;
    private readonly ILogger<ManualUploadService> logger;
    private readonly IBusinessActivityAudit? businessAudit;

    public ManualUploadService(
        AiDbContext dbContext,
        EventLogCsvParser csvParser,
        EventLogExcelParser excelParser,
        IIngestionService ingestionService,
        IEventLogSpool spool,
        IIngestionJobQueue queue,
        IngestionJobClaimer claimer,
        EventLogIngestionRunner runner,
        IOptions<IngestionWorkerOptions> workerOptions,
        ILogger<ManualUploadService> logger,
        IBusinessActivityAudit? businessAudit = null)
    {
        this.dbContext = dbContext;
        this.csvParser = csvParser;
        this.excelParser = excelParser;
        this.ingestionService = ingestionService;
        this.spool = spool;
        this.queue = queue;
        this.claimer = claimer;
        this.runner = runner;
        this.workerOptions = workerOptions;
        this.logger = logger;
        this.businessAudit = businessAudit;
    }

    /// <summary>
    /// Creates the job as Pending and calls Notify so the queue can pick it up. The snapshot is
    /// read back after creation, so it reflects the stored row.
    /// </summary>
    public async Task<IngestionJobSnapshot> EnqueueAsync(
        Stream fileStream,
        string fileName,
        Guid businessProcessId,
        IngestionJobRequest request,
        Guid userId,
        CancellationToken cancellationToken)
    {
        var jobId = await CreateJobAsync(fileStream, fileName, businessProcessId, request, userId, IngestionStatus.Pending, cancellationToken);
        queue.Notify();
        return await SnapshotAsync(jobId, cancellationToken);
    }

    public async Task<IngestionJobSnapshot> RunNowAsync(
        Stream fileStream,
        string fileName,
        Guid businessProcessId,
        IngestionJobRequest request,
        Guid userId,
        CancellationToken cancellationToken)
    {
        // The stored request is marked Inline, and the job is created already in Processing rather
        // than Pending, because it is run by the runner in this request below.
        var inlineRequest = request with { Inline = true };
        var jobId = await CreateJobAsync(fileStream, fileName, businessProcessId, inlineRequest, userId, IngestionStatus.Processing, cancellationToken);

        // Файл крупнее inline-лимита обрабатывается не в запросе, а фоновым воркером.
        var expectedBytes = (await dbContext.IngestionJobs.AsNoTracking()
            .FirstAsync(item => item.Id == jobId, cancellationToken)).BytesTotal;
        // BytesTotal is nullable, and when it is null the size check is skipped and the file runs
        // inline. For example, with MaxInlineBytes at 10 MB, a 25 MB upload is sent back to the
        // queue, while a 4 MB one runs here.
        if (expectedBytes is { } bytes && bytes > workerOptions.Value.MaxInlineBytes)
        {
            // Moves the job back from Processing to Pending so the worker can claim it. The result
            // of TryTransitionAsync is not checked.
            await claimer.TryTransitionAsync(jobId, IngestionStatus.Processing, IngestionStatus.Pending, cancellationToken);
            var fileBaseName = Path.GetFileNameWithoutExtension(fileName);
            // Rewrites the stored request from the caller's original request with Inline turned
            // off. It applies the same fallbacks as CreateJobAsync: the process name and the tag
            // default to the file's base name.
            await UpdateRequestAsync(
                jobId,
                request with
                {
                    Inline = false,
                    FileName = fileName,
                    ProcessName = request.ProcessName ?? fileBaseName,
                    SourceSystemTag = string.IsNullOrWhiteSpace(request.SourceSystemTag) ? fileBaseName : request.SourceSystemTag,
                },
                cancellationToken);
            queue.Notify();
            return await SnapshotAsync(jobId, cancellationToken);
        }

        // RunAsync may return null. In that case the snapshot is read from the database instead.
        var snapshot = await runner.RunAsync(jobId, cancellationToken);
        return snapshot ?? await SnapshotAsync(jobId, cancellationToken);
    }

    public async Task<ManualUploadPreview> PreviewAsync(Stream fileStream, string fileName, CancellationToken cancellationToken = default)
    {
        // Resolve chooses the parser from the file name, and null means the extension is
        // unsupported. In that case no exception is thrown: the preview returns empty columns and
        // rows, a zero estimate, the kind "unknown", no mapping, and the unsupported-format
        // message as its error.
        var parser = EventLogFormats.Resolve(fileName, csvParser, excelParser);
        if (parser is null)
        {
            return new ManualUploadPreview(
                Array.Empty<string>(),
                Array.Empty<IReadOnlyDictionary<string, string>>(),
                0,
                "unknown",
                null,
                new UnsupportedFileFormatException(EventLogFormats.Extension(fileName)).Message);
        }

        // Сниф читает файл из перематываемой обёртки над входным потоком.
        await using var seekable = await SeekableUploadStream.WrapAsync(fileStream, cancellationToken);

        var sniffed = parser.Sniff(seekable.Stream, 100);
        ColumnMapping? mapping = null;
        string? mappingError = null;
        // Detect reports failure through InvalidOperationException. Its message becomes
        // mappingError, so the caller still gets the sniffed columns and rows with a null mapping.
        try
        {
            mapping = ColumnAutoDetector.Detect(sniffed.Columns);
        }
        catch (InvalidOperationException ex)
        {
            mappingError = ex.Message;
        }

        return new ManualUploadPreview(sniffed.Columns, sniffed.PreviewRows, sniffed.RowCountEstimate, sniffed.SniffedKind, mapping, mappingError);
    }

    private async Task<Guid> CreateJobAsync(
        Stream fileStream,
        string fileName,
        Guid businessProcessId,
        IngestionJobRequest request,
        Guid userId,
        IngestionStatus initialStatus,
        CancellationToken cancellationToken)
    {
        // Both checks run before anything is spooled, so a rejected upload leaves no file behind.
        if (!EventLogFormats.IsSupported(fileName))
        {
            throw new UnsupportedFileFormatException(EventLogFormats.Extension(fileName));
        }

        if (userId == Guid.Empty)
        {
            // Аудит загрузки требует пользователя: пустой userId запрещён.
            throw new ArgumentException("Загрузка требует пользователя для аудита", nameof(userId));
        }

        // A null ProcessName falls back to the base name, so "orders.csv" gives "orders". A null,
        // empty or whitespace-only tag falls back to the same base name.
        var fileBaseName = Path.GetFileNameWithoutExtension(fileName);
        var resolvedName = request.ProcessName ?? fileBaseName;
        var resolvedTag = string.IsNullOrWhiteSpace(request.SourceSystemTag) ? fileBaseName : request.SourceSystemTag;

        // The file is spooled before the job exists. If job creation throws, the catch below
        // deletes the spool entry and rethrows the original exception.
        var entry = await spool.SaveAsync(fileStream, fileName, cancellationToken);
        Guid jobId;
        try
        {
            jobId = await ingestionService.CreateUploadJobAsync(
                new CreateIngestionJobRequest(
                    businessProcessId,
                    IngestionSource.ManualUpload,
                    resolvedName,
                    resolvedTag,
                    null,
                    fileName,
                    userId,
                    null,
                    null),
                request with { FileName = fileName, ProcessName = resolvedName, SourceSystemTag = resolvedTag },
                entry,
                initialStatus,
                cancellationToken);
        }
        catch
        {
            // Если заявка не создана, спул-файл без хозяина — мусор.
            spool.Delete(entry.SpoolId);
            throw;
        }

        logger.LogInformation(
            "Журнал {FileName} ({Bytes} байт) принят: JobId={JobId} BusinessProcessId={BusinessProcessId} Status={Status}",
            fileName,
            entry.Length,
            jobId,
            businessProcessId,
            initialStatus);

        // The audit dependency is optional in the constructor. When it is not supplied, no
        // business audit event is written.
        if (businessAudit is not null)
        {
            await businessAudit.RecordAsync(
                BusinessAuditEvent.EventLogUploadQueued(businessProcessId, resolvedName, userId, fileName, entry.Length, request.ReplaceExisting),
                cancellationToken);
        }

        return jobId;
    }

    private async Task UpdateRequestAsync(Guid jobId, IngestionJobRequest request, CancellationToken cancellationToken)
    {
        // If the job row is not found, the method returns without changing anything.
        var job = await dbContext.IngestionJobs.FindAsync([jobId], cancellationToken);
        if (job is null)
        {
            return;
        }

        job.RequestJson = IngestionJobRequest.Serialize(request);
        await dbContext.SaveChangesAsync(cancellationToken);
    }

    private async Task<IngestionJobSnapshot> SnapshotAsync(Guid jobId, CancellationToken cancellationToken)
    {
        // FirstAsync throws if the job is missing. AsNoTracking makes it read the stored state
        // rather than any tracked entity.
        var job = await dbContext.IngestionJobs.AsNoTracking().FirstAsync(item => item.Id == jobId, cancellationToken);
        return IngestionJobSnapshot.From(job);
    }
}
