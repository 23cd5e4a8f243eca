/*
 * Uploads, reads and soft-deletes chat attachments. An upload validates the type, takes a
 * per-session lock inside a transaction, checks the pending cap, buffers the stream, writes the
 * blob through the storage abstraction, sniffs the columns and preview rows, then inserts one row
 * and commits. Reads touch only the database and rebuild the lists from the JSON cached at upload.
 * Deletion marks the row Expired and moves its expiry. Sniffing goes through EventLogFormats with
 * the injected CSV and Excel parsers.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Ingestion;
using System.Text.Json;

namespace WelveLia.AI.Services.ChatAttachments;

/// <summary>
/// Lifecycle ChatAttachment: upload (blob + sniff + INSERT), get (DB-only),
/// delete (soft). Storage абстрагирован через IChatAttachmentStorage.
///
/// Паттерн: транзакция + per-session advisory lock для атомарности cap-check + INSERT.
/// Rollback DB transaction НЕ откатывает уже записанный blob.
/// </summary>
public sealed class ChatAttachmentService(
    AiDbContext dbContext,
    IChatAttachmentStorage storage,
    EventLogCsvParser csvParser,
    EventLogExcelParser excelParser,
    IOptions<ChatAttachmentOptions> options,
    ILogger<ChatAttachmentService> logger) : IChatAttachmentService
{
    /// <summary>
    /// The options are read once when the service is built, so later changes to the options are not
    /// seen by this instance.
    /// </summary>
    private readonly ChatAttachmentOptions _options = options.Value;

    public async Task<ChatAttachmentRef> UploadAsync(
        Guid sessionId,
        Guid userId,
        string fileName,
        string? contentType,
        Stream content,
        CancellationToken cancellationToken = default)
    {
        // An empty session or user id is rejected before any database or storage work starts.
        if (sessionId == Guid.Empty)
        {
            throw new ArgumentException("sessionId не может быть Guid.Empty", nameof(sessionId));
        }

        if (userId == Guid.Empty)
        {
            throw new ArgumentException("userId не может быть Guid.Empty", nameof(userId));
        }

        // This check runs before the transaction opens, so a wrong format costs no DB round trip.
        // A matching content type or a matching extension is enough, so "report.csv" with a null
        // content type passes if ".csv" is allowed.
        ValidateContentType(fileName, contentType);

        // The id is made here because the storage path is built from it before the row exists.
        var attachmentId = Guid.NewGuid();
        // On a non-relational provider, such as the in-memory one, there is no transaction and no
        // advisory lock, so the cap check is not serialized there.
        var canUseTransactions = dbContext.Database.IsRelational();
        var transaction = canUseTransactions
            ? await dbContext.Database.BeginTransactionAsync(cancellationToken)
            : null;
        // Every throw below leaves the transaction uncommitted, so disposing it in finally rolls
        // it back and releases the xact lock.
        try
        {
            // Per-session advisory lock на ВРЕМЯ транзакции — сериализует cap-check
            // для одной session даже без SERIALIZABLE. hashtext(sessionId) даёт stable bigint key.
            // PostgreSQL: pg_try_advisory_xact_lock для non-blocking variant, обычный
            // — блокирующий с автоматическим unlock при commit/rollback.
            if (canUseTransactions)
            {
                // The session id goes in as a string, and the interpolated SQL call turns it into
                // a parameter, not literal text.
                var lockSessionId = sessionId.ToString();
                await dbContext.Database.ExecuteSqlInterpolatedAsync(
                    $"SELECT pg_advisory_xact_lock(hashtext({lockSessionId})::bigint)",
                    cancellationToken);
            }

            // Per-session cap: pending attachments count
            var pendingCount = await dbContext.ChatAttachments
                .CountAsync(
                    a => a.SessionId == sessionId && a.Status == ChatAttachmentStatus.Pending,
                    cancellationToken);

            // The test is ">=", so with a cap of 5 and 5 pending rows the sixth upload is
            // rejected, and a cap of 0 rejects every upload.
            if (pendingCount >= _options.MaxPendingPerSession)
            {
                throw new MaxPendingExceededException(
                    $"Превышен лимит pending attachments для сессии {sessionId}: " +
                    $"{pendingCount}/{_options.MaxPendingPerSession}. " +
                    $"Обработайте или удалите существующие вложения перед загрузкой нового.");
            }

            // Буферизуем весь stream в memory: размер для проверки лимита,
            // затем blob write и sniff из того же буфера.
            await using var bufferedStream = new MemoryStream();
            // The size is known only after the whole stream has been copied into memory, so the
            // limit check below comes after buffering.
            await content.CopyToAsync(bufferedStream, cancellationToken);
            // Rewinding is needed so storage copies from the first byte, not from the end left by
            // CopyToAsync.
            bufferedStream.Position = 0;
            var sizeBytes = bufferedStream.Length;

            // An empty file is rejected with the content-type exception, before any blob is
            // written.
            if (sizeBytes == 0)
            {
                throw new InvalidContentTypeException("Файл пуст");
            }

            // The comparison is strict, so a file of exactly MaxFileSizeBytes is accepted.
            if (sizeBytes > _options.MaxFileSizeBytes)
            {
                throw new InvalidContentTypeException(
                    $"Файл слишком большой: {sizeBytes} bytes (лимит {_options.MaxFileSizeBytes})");
            }

            // Write blob.
            var storagePath = await storage.WriteAsync(sessionId, attachmentId, bufferedStream, cancellationToken);

            // Sniff после re-position.
            bufferedStream.Position = 0;
            // An unsupported extension yields the "unknown" fallback here rather than an error, so
            // the upload still succeeds.
            var sniff = SniffByExtension(fileName, bufferedStream);

            // One timestamp feeds CreatedAt, UpdatedAt and ExpiresAt. With a Pending TTL of 24h,
            // an upload at 10:00 UTC expires at 10:00 the next day. If TtlByStatus has no Pending
            // key, the indexer throws after the blob is already written.
            var now = DateTime.UtcNow;
            // Columns and preview are stored as JSON so that GetAsync can rebuild them without
            // reading the blob.
            var attachment = new ChatAttachment
            {
                Id = attachmentId,
                SessionId = sessionId,
                OwnerUserId = userId,
                FileName = fileName,
                ContentType = contentType,
                SizeBytes = sizeBytes,
                StoragePath = storagePath,
                SniffedKind = sniff.SniffedKind,
                SniffedColumnsJson = JsonSerializer.Serialize(sniff.Columns),
                PreviewJson = JsonSerializer.Serialize(sniff.PreviewRows),
                RowCountEstimate = sniff.RowCountEstimate,
                CreatedAt = now,
                UpdatedAt = now,
                ExpiresAt = now + _options.TtlByStatus[ChatAttachmentStatus.Pending],
                Status = ChatAttachmentStatus.Pending,
            };

            dbContext.ChatAttachments.Add(attachment);
            // The insert happens inside the transaction and becomes visible only after the commit
            // below.
            await dbContext.SaveChangesAsync(cancellationToken);

            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken);
            }
            logger.LogInformation(
                "ChatAttachment uploaded: Id={AttachmentId} Session={SessionId} User={UserId} File={FileName} Size={Size} Kind={Kind}",
                attachment.Id, sessionId, userId, fileName, sizeBytes, sniff.SniffedKind);

            // The reference is built from the in-memory sniff results, so no JSON round trip is
            // needed on upload.
            return ToRef(attachment, sniff.Columns, sniff.PreviewRows, sniff.RowCountEstimate);
        }
        finally
        {
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// DB-only get: НЕ вызывает IChatAttachmentStorage.ReadAsync. Sniff/preview/columns
    /// метаданные уже закешированы на upload.
    /// </summary>
    public async Task<ChatAttachmentRef?> GetAsync(
        Guid attachmentId,
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // The owner filter makes another user's attachment look missing, so the caller gets null,
        // not an error. Status is not filtered, so Expired rows are still returned.
        var attachment = await dbContext.ChatAttachments
            .FirstOrDefaultAsync(a => a.Id == attachmentId && a.OwnerUserId == userId, cancellationToken);

        if (attachment is null)
        {
            return null;
        }

        // Empty or null JSON gives empty lists. Malformed JSON throws from the deserializer.
        var columns = DeserializeStringList(attachment.SniffedColumnsJson);
        var previewRows = DeserializePreviewRows(attachment.PreviewJson);

        return ToRef(attachment, columns, previewRows, attachment.RowCountEstimate);
    }

    public async Task DeleteAsync(
        Guid attachmentId,
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // The lookup is by id alone, and ownership is checked afterwards. A non-owner therefore
        // gets UnauthorizedAccessException here, while GetAsync would return null.
        var attachment = await dbContext.ChatAttachments
            .FirstOrDefaultAsync(a => a.Id == attachmentId, cancellationToken);

        if (attachment is null)
        {
            // A missing id returns silently. A repeated delete of an existing row runs again and
            // pushes ExpiresAt forward.
            return;  // idempotent
        }

        if (attachment.OwnerUserId != userId)
        {
            throw new UnauthorizedAccessException(
                $"User {userId} не владелец attachment {attachmentId}");
        }

        // Soft-delete: Status=Expired, blob здесь не удаляется.
        attachment.Status = ChatAttachmentStatus.Expired;
        attachment.UpdatedAt = DateTime.UtcNow;
        attachment.UpdatedByUserId = userId;
        // The time is read again rather than reused from UpdatedAt. A missing Expired key in
        // TtlByStatus throws before anything is saved.
        attachment.ExpiresAt = DateTime.UtcNow + _options.TtlByStatus[ChatAttachmentStatus.Expired];

        await dbContext.SaveChangesAsync(cancellationToken);
        logger.LogInformation("ChatAttachment soft-deleted: Id={AttachmentId} User={UserId}", attachmentId, userId);
    }

    private void ValidateContentType(string fileName, string? contentType)
    {
        // The extension is lowercased, so "Data.CSV" is checked as ".csv". A name without an
        // extension gives an empty string.
        var extension = Path.GetExtension(fileName)?.ToLowerInvariant() ?? string.Empty;
        var hasAllowedContentType = !string.IsNullOrWhiteSpace(contentType)
                                    && _options.AllowedContentTypes.Contains(contentType);
        var hasAllowedExtension = _options.AllowedExtensions.Contains(extension);

        if (!hasAllowedContentType && !hasAllowedExtension)
        {
            throw new InvalidContentTypeException(
                $"Неподдерживаемый формат: contentType='{contentType}', extension='{extension}'. " +
                $"Допустимые: {string.Join(", ", _options.AllowedExtensions)}");
        }
    }

    /// <summary>
    /// Sniff через EventLogFormats — единый source of truth для CSV/XLSX.
    /// Если format unknown (не .csv/.xlsx) — return empty sniff с Kind="unknown".
    /// </summary>
    private EventLogSniffResult SniffByExtension(string fileName, Stream stream)
    {
        // Resolve returns null for formats it does not handle, which selects the empty fallback
        // below.
        var executor = EventLogFormats.Resolve(fileName, csvParser, excelParser);
        return executor?.Sniff(stream, 100) ?? new EventLogSniffResult(
            Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, string>>(), 0, "unknown");
    }

    /// <summary>
    /// Columns and rows are passed separately because the entity holds them only as JSON.
    /// </summary>
    private static ChatAttachmentRef ToRef(
        ChatAttachment attachment,
        IReadOnlyList<string> columns,
        IReadOnlyList<IReadOnlyDictionary<string, string>> previewRows,
        int rowCountEstimate)
    {
        return new ChatAttachmentRef(
            Id: attachment.Id,
            SessionId: attachment.SessionId,
            FileName: attachment.FileName,
            ContentType: attachment.ContentType,
            SizeBytes: attachment.SizeBytes,
            SniffedKind: attachment.SniffedKind,
            SniffedColumns: columns,
            PreviewRows: previewRows,
            RowCountEstimate: rowCountEstimate,
            Status: attachment.Status,
            CreatedAt: attachment.CreatedAt,
            ExpiresAt: attachment.ExpiresAt);
    }

    private static IReadOnlyList<string> DeserializeStringList(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        // A JSON literal null deserializes to null and is mapped to an empty list.
        return JsonSerializer.Deserialize<List<string>>(json) ?? [];
    }

    private static IReadOnlyList<IReadOnlyDictionary<string, string>> DeserializePreviewRows(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        // Dictionary implements IReadOnlyDictionary, so the Cast always succeeds. ToList
        // materializes the rows once.
        var rows = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(json) ?? [];
        return rows.Cast<IReadOnlyDictionary<string, string>>().ToList();
    }
}
