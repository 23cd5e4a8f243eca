using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.ChatAttachments;
using WelveLia.AI.Services.Ingestion;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.DTOs.Intelligence;
using System.ComponentModel;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelveLia.Shared.Enums;

namespace WelveLia.AI.Services.Intelligence.Tools;

/// <summary>
/// Инструменты агента для загрузки event-log файлов из чата.
///
/// Жизненный цикл:
///   1. Пользователь drag&drop'ит CSV/XLSX в композер → POST /api/ai/chat/attachments
///      → ChatAttachmentRef (Id + Sniffed* метаданные)
///   2. Следующий Message SendAgentMessageCommand включает AttachmentIds → ChatSession.AddUserMessage
///      → сохраняет ChatAttachment в БД с FK на Message
///   3. Агент вызывает PreviewEventLogColumns(attachmentId) — получает sniff-preview колонок и suggested mapping
///   4. Агент просит пользователя подтвердить → IngestEventLogFromAttachment(attachmentId, ...)
///   5. После RunNowAsync статус attachment → Consumed, ConsumedByJobId = Id IngestionJob
///
/// Защита ingest'а: double-authorised — глобально через IAiActionAuthorizer + по resource
/// по AccessRuleResourceType.BusinessProcess. Use case требует ingest-event-log + Editor BP.
/// </summary>
public sealed class EventLogAttachmentTool
{
    private readonly IChatAttachmentService _attachmentService;
    private readonly IChatAttachmentStorage _storage;
    private readonly IManualUploadService _uploadService;
    private readonly IAiActionAuthorizer _authorizer;
    private readonly IAccessEvaluationService _accessService;
    private readonly AiSessionUserContext _sessionUserContext;
    private readonly AiDbContext _dbContext;
    private readonly Microsoft.Extensions.Logging.ILogger<EventLogAttachmentTool> _logger;

    public EventLogAttachmentTool(
        IChatAttachmentService attachmentService,
        IChatAttachmentStorage storage,
        IManualUploadService uploadService,
        IAiActionAuthorizer authorizer,
        IAccessEvaluationService accessService,
        AiSessionUserContext sessionUserContext,
        AiDbContext dbContext,
        Microsoft.Extensions.Logging.ILogger<EventLogAttachmentTool> logger)
    {
        _attachmentService = attachmentService;
        _storage = storage;
        _uploadService = uploadService;
        _authorizer = authorizer;
        _accessService = accessService;
        _sessionUserContext = sessionUserContext;
        _dbContext = dbContext;
        _logger = logger;
        // Starts empty so Count works before the orchestrator assigns the message's attachments;
        // with no attachments an explicit id is required.
        CurrentAttachmentIds = Array.Empty<Guid>();
    }

    /// <summary>
    /// CurrentUserId — заполняется AgentExecutionOrchestrator перед вызовом агента.
    /// </summary>
    public Guid CurrentUserId { get; set; }

    /// <summary>
    /// ChatAttachment.Id-ы, прикреплённые к текущему пользовательскому сообщению (AgentPrompt.AttachmentIds).
    /// Дают агенту надёжную опору вместо хрупкого «Ctrl+C/V» UUID из текста. Агент может
    /// вызывать IngestEventLogFromAttachment/PreviewEventLogColumns без явного attachmentId —
    /// инструмент сам подставит единственный attachment сообщения. Заполняется оркестратором.
    /// </summary>
    public IReadOnlyList<Guid> CurrentAttachmentIds { get; set; }

    /// <summary>
    /// Когда агента открыли со страницы Discovery (pageContext),
    /// оркестратор кладёт сюда Id активного BusinessProcess. <c>IngestEventLogFromAttachment</c>
    /// использует его как дефолт, если <c>businessProcessId</c> не передан — раньше модель
    /// на свой страх вызывала <c>ListBusinessProcesses</c>, та возвращала пусто в read-only,
    /// и ингест тихо падал в anomaly «BP не передан».
    /// </summary>
    public Guid? CurrentBusinessProcessId { get; set; }

    /// <summary>
    /// Only these two methods are exposed to the model; the helpers below are not callable as
    /// tools.
    /// </summary>
    public IEnumerable<AITool> AsAITools()
    {
        yield return AIFunctionFactory.Create(PreviewEventLogColumns);
        yield return AIFunctionFactory.Create(IngestEventLogFromAttachment);
    }

    [Description(
        "Preview a CSV/XLSX attachment that was uploaded to the current chat session. " +
        "Returns: sniffed column names, first ~10 preview rows, and a suggested ColumnMapping " +
        "(case_id / activity / timestamp / resource heuristic). " +
        "READ-only — safe to auto-run after user mentions a file. " +
        "Optional parameter: attachmentId (Guid) — если опущен и у сообщения ровно одно вложение, берётся оно.")]
    public async Task<string> PreviewEventLogColumns(
        [Description("ChatAttachment.Id (Guid string). Опционально: если в сообщении одно вложение, можно опустить — будет использовано автоматически.")] string? attachmentId = null,
        CancellationToken cancellationToken = default)
    {
        // Пустой UserId: для агента удобнее вернуть anomaly-блок вместо исключения,
        // чтобы модель показала осмысленное сообщение пользователю.
        if (CurrentUserId == Guid.Empty)
        {
            return Serialize(NoUserBlocks());
        }

        // ChatAttachment.Id был отдан модели в предыдущих блоках сообщения (SystemContextEnricher).
        // Колонки и preview-строки берутся из sniff-метаданных через IChatAttachmentService.GetAsync.
        var resolvedId = ResolveAttachmentId(attachmentId);
        // Null means no single message attachment and no parseable explicit id.
        // AmbiguousOrMissingAttachmentBlock tells these cases apart.
        if (resolvedId is null)
        {
            return AmbiguousOrMissingAttachmentBlock(attachmentId);
        }
        var parsedId = resolvedId.Value;

        var attachment = await _attachmentService.GetAsync(parsedId, CurrentUserId, cancellationToken);
        if (attachment is null)
        {
            _logger.LogInformation(
                "PreviewEventLogColumns: attachment {AttachmentId} не найден для user {UserId}",
                parsedId, CurrentUserId);
            return Serialize(new AiBlock[]
            {
                new InsightBlock
                {
                    Severity = "anomaly",
                    Title = "Вложение не найдено",
                    Description = "Возможно, оно истекло (Pending TTL = 2ч) или не принадлежит вам. Попросите пользователя перезагрузить файл."
                }
            });
        }

        // Единый column auto-detector (та же эвристика, что в материализаторе).
        // null = детектор не уверен — агент предложит явный маппинг вместо "уверенной" записи.
        ColumnMapping? detected;
        // An InvalidOperationException from the detector is treated the same as a null result: no
        // suggested mapping, and the hint asks the agent to build one itself.
        try
        {
            detected = ColumnAutoDetector.Detect(attachment.SniffedColumns);
        }
        catch (InvalidOperationException)
        {
            detected = null;
        }

        // 1. Колонки в формате ColumnDef — фронтенд рендерит Data-grid
        var columns = attachment.SniffedColumns
            .Select(column => new TableColumn
            {
                Key = column,
                Title = column
            })
            .ToList();

        // 2. Preview-строки: значения ячеек как JsonElement
        var rows = attachment.PreviewRows
            .Select(row => row.ToDictionary(
                static pair => pair.Key,
                static pair => ToJsonElement(pair.Value)))
            .ToList();

        // 3. Целевой блок: включение подсказки о mapping'е в InsightBlock + таблицу
        var insight = new InsightBlock
        {
            Severity = "improvement",
            Title = $"Вложение «{attachment.FileName}» ({attachment.SniffedKind})",
            Description = BuildMappingHint(attachment, detected)
        };

        var table = new TableBlock
        {
            Columns = columns,
            Rows = rows,
            MaxRows = Math.Min(rows.Count, 10),
            Downloadable = false,
            CsvFormatHint = null
        };

        // The insight comes first so that the mapping hint is read before the table.
        return Serialize(new AiBlock[] { insight, table });
    }

    [Description(
        "Ingest a previously uploaded CSV/XLSX attachment into a BusinessProcess. " +
        "WRITE — call ONLY after explicit user confirmation. " +
        "Target BP defaults to the active page (pageContext) — НЕ нужно искать BP через " +
        "ListBusinessProcesses и НЕ создавай новый BP, если пользователь явно не попросил. " +
        "Performs full pipeline: double auth check (global IngestEventLog + BP-scope Editor) → " +
        "reserve attachment (Pending/Failed → Reserving) → IManualUploadService.RunNowAsync (creates " +
        "IngestionJob, writes events to staging, starts Discovery) → mark attachment Consumed. " +
        "ВАЖНО: этот вызов УЖЕ запускает Discovery автоматически — НЕ вызывай StartDiscovery/RunDiscovery " +
        "после него. " +
        "Returns discovery contextId in ActionsBlock. " +
        "Если стандартный auto-detect колонок неверен (нестандартные заголовки) — передай " +
        "явный mappingJson, который ты определил по выводу PreviewEventLogColumns.")]
    public async Task<string> IngestEventLogFromAttachment(
        [Description("ChatAttachment.Id (Guid string). Опционально: если в сообщении одно вложение, можно опустить — будет использовано автоматически.")] string? attachmentId,
        [Description("BusinessProcess.Id (Guid string) — целевой BP. Опционально: по умолчанию активный BP " +
            "страницы (pageContext). Указывай явно только для загрузки в другой BP.")] string? businessProcessId = null,
        [Description("Source-system tag (e.g. 'SAP', 'Salesforce'). Опционально: дефолтится в имя файла без расширения (RFC D2).")] string? sourceSystemTag = null,
        [Description("Process name (опционально, дефолт — имя файла)")] string? processName = null,
        [Description("Явный column mapping в виде JSON-объекта, например " +
            "{\"caseIdColumn\":\"OrderNumber\",\"activityColumn\":\"Step\",\"timestampColumn\":\"EventTime\"," +
            "\"endTimestampColumn\":null,\"resourceColumn\":\"Performer\"}. " +
            "Обязательны caseIdColumn/activityColumn/timestampColumn, имена должны точно совпадать " +
            "с колонками файла из PreviewEventLogColumns. Опускай (null), если стандартный auto-detect верен.")] string? mappingJson = null,
        CancellationToken cancellationToken = default)
    {
        // Пустой UserId → anomaly-блок вместо исключения (UI лучше).
        if (CurrentUserId == Guid.Empty)
        {
            return Serialize(NoUserBlocks());
        }

        var resolvedId = ResolveAttachmentId(attachmentId);
        if (resolvedId is null)
        {
            return AmbiguousOrMissingAttachmentBlock(attachmentId);
        }
        var parsedAttachmentId = resolvedId.Value;

        // Модель может буквально передать handle из поля Discovery («discovery:{guid}»,
        // денорм. BusinessProcessIdTrace как в материализованном event log) — снимаем префикс,
        // иначе Guid.TryParse падает и ингест уходит в ложный anomaly про незаданный BP.
        var normalizedBusinessProcessId = businessProcessId?.Trim();
        if (normalizedBusinessProcessId is not null &&
            normalizedBusinessProcessId.StartsWith("discovery:", StringComparison.OrdinalIgnoreCase))
        {
            // "discovery:" is 10 characters, so for "discovery:<guid>" the slice keeps just
            // "<guid>". The prefix match ignores case, and the value was trimmed first, so
            // surrounding spaces do not hide the prefix.
            normalizedBusinessProcessId = normalizedBusinessProcessId[10..];
        }

        // Дефолт target BP — активный BP страницы discovery-детали, если параметр не задан.
        if (!Guid.TryParse(normalizedBusinessProcessId, out var parsedBusinessProcessId) || parsedBusinessProcessId == Guid.Empty)
        {
            if (CurrentBusinessProcessId is { } defaultBpId && defaultBpId != Guid.Empty)
            {
                parsedBusinessProcessId = defaultBpId;
            }
            else
            {
                return AnomalyBlock(
                    "Не определён целевой BusinessProcess",
                    $"'{businessProcessId}' не Guid, и активный BP не передан в контексте страницы (pageContext.entityContext.businessProcessId).");
            }
        }

        // 1. GLOBAL CAPABILITY: AiProtectedAction.IngestEventLog
        var globalReason = await _authorizer.CheckAsync(AiProtectedAction.IngestEventLog, cancellationToken);
        if (globalReason is not null)
        {
            return AnomalyBlock(
                "Нет глобального права на IngestEventLog",
                globalReason);
        }

        // 2. RESOURCE ACCESS: BusinessProcess Editor — без этого файлы можно загрузить
        //    в чужие BP через LLM-prompt injection (defense-in-depth).
        var userDto = _sessionUserContext.ToUserDto()
                      ?? AiSessionUserContext.BuildUserDto(CurrentUserId, null);
        var hasBpAccess = await _accessService.IsResourceAccessible(
            userDto,
            AccessRuleResourceType.BusinessProcess,
            AccessRole.Editor,
            parsedBusinessProcessId.ToString(),
            cancellationToken);

        if (!hasBpAccess)
        {
            return AnomalyBlock(
                "Нет прав Editor на этот BusinessProcess",
                $"User {CurrentUserId} не имеет AccessRole.Editor на BP {parsedBusinessProcessId}.");
        }

        // 3. Найти attachment + validate ownership
        var attachment = await _dbContext.ChatAttachments
            .FirstOrDefaultAsync(
                candidate => candidate.Id == parsedAttachmentId && candidate.OwnerUserId == CurrentUserId,
                cancellationToken);
        if (attachment is null)
        {
            return AnomalyBlock(
                "Вложение не найдено",
                "Возможно, оно истекло (Pending TTL=2ч) или не принадлежит вам.");
        }

        // Every validation (lifecycle, then mapping) returns before the status is touched, so a
        // rejected call leaves the attachment Pending or Failed and retryable. The reserve must
        // stay after all of them.
        var lifecycleError = ValidateLifecycleForIngest(attachment);
        if (lifecycleError is not null)
        {
            return AnomalyBlock("Вложение в неподходящем статусе", lifecycleError);
        }

        // 4. Parse mappingJson (если задан) → явный ColumnMapping.
        // Если mappingJson==null — null → IManualUploadService.RunNowAsync попробует
        // auto-detect (нормализованные имена case_id/activity/timestamp); на файле
        // с нестандартными колонками (например, "Case ID"/"Activity"/"Complete Timestamp")
        // это может не получиться, и агенту нужно передать явный маппинг.
        var (explicitMapping, mappingError) = TryBuildExplicitMapping(mappingJson, attachment);
        if (mappingError is not null)
        {
            return AnomalyBlock("Некорректный mappingJson", mappingError);
        }

        // 5. Переход Pending/Failed → Reserving коротким EF-update + SaveChangesAsync.
        // Конкурентный IngestEventLogFromAttachment с тем же attachmentId, обнаруженный как
        // DbUpdateConcurrencyException, превращается в AnomalyBlock — без дубля IngestionJob.
        var now = DateTime.UtcNow;
        attachment.Status = ChatAttachmentStatus.Reserving;
        attachment.UpdatedAt = now;
        attachment.UpdatedByUserId = CurrentUserId;

        try
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Другой поток уже сконвертировал attachment в Reserving/Consumed между
            // нашим SELECT и SaveChangesAsync — не создаём дубль.
            return AnomalyBlock(
                "Конкурентная reserve",
                "Другой запрос уже захватил это вложение. Повторите команду через несколько секунд.");
        }

        // Everything after the reserve runs inside this try so that any exception moves the
        // attachment from Reserving to Failed. ValidateLifecycleForIngest accepts Failed for a
        // retry but rejects Reserving, so an escaped exception would leave the attachment
        // unusable.
        try
        {
            // Tag and process name both default to the file name without its extension, e.g.
            // "orders.csv" gives "orders". A whitespace-only argument counts as not given.
            var resolvedTag = !string.IsNullOrWhiteSpace(sourceSystemTag)
                ? sourceSystemTag
                : Path.GetFileNameWithoutExtension(attachment.FileName);
            var resolvedName = !string.IsNullOrWhiteSpace(processName)
                ? processName
                : Path.GetFileNameWithoutExtension(attachment.FileName);

            await using var stream = await _storage.ReadAsync(attachment.StoragePath, cancellationToken);
            // InferSourceSystemTagFromFilename is off because the tag was already resolved above,
            // either from sourceSystemTag or from the file name. OverwriteExisting is false and
            // CreateMissingIds is true for every chat ingest.
            var uploadResult = await _uploadService.RunNowAsync(
                stream,
                attachment.FileName,
                parsedBusinessProcessId,
                request: new IngestionJobRequest(
                    FileName: attachment.FileName,
                    Mapping: explicitMapping,
                    ReplaceExisting: false,
                    LaunchDiscovery: true,
                    SourceSystemTag: resolvedTag,
                    ProcessName: resolvedName),
                userId: CurrentUserId,
                cancellationToken: cancellationToken);

            // Only a failed and terminal result marks the attachment Failed. A result that is not
            // successful but also not terminal falls through and is treated as queued: the
            // attachment becomes Consumed and is linked to the job Id.
            if (!uploadResult.IsSuccess && uploadResult.IsTerminal)
            {
                await TransitionToFailedAsync(attachment, cancellationToken);
                return AnomalyBlock(
                    "Загрузка не прошла валидацию",
                    uploadResult.Error ?? "причина не указана");
            }

            // 6. Mark attachment Consumed
            attachment.Status = ChatAttachmentStatus.Consumed;
            attachment.UpdatedAt = DateTime.UtcNow;
            attachment.UpdatedByUserId = CurrentUserId;
            // The job Id is recorded for the queued and already-ingested outcomes as well, not
            // only for a completed import.
            attachment.ConsumedByJobId = uploadResult.Id;
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "IngestEventLogFromAttachment success: Attachment={AttachmentId} BP={BpId} ContextId={ContextId} User={UserId}",
                attachment.Id, parsedBusinessProcessId, uploadResult.DiscoveryContextId, CurrentUserId);

            return Serialize(BuildSuccessBlocks(attachment, uploadResult, resolvedTag));
        }
        catch (Exception ex)
        {
            // Путь загрузки может упасть вендорским исключением — пишем полный стектрейс.
            _logger.LogError(ex,
                "IngestEventLogFromAttachment failed: Attachment={AttachmentId} BP={BpId}",
                attachment.Id, parsedBusinessProcessId);

            await TransitionToFailedAsync(attachment, CancellationToken.None);

            return AnomalyBlock(
                "Ошибка при материализации",
                ex.Message);
        }
    }

    // ─── helpers ────────────────────────────────────────────────────────

    private static readonly JsonSerializerOptions BlockJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Case-insensitive binding lets both "caseIdColumn" and "CaseIdColumn" fill
    /// ColumnMappingInput.
    /// </summary>
    private static readonly JsonSerializerOptions MappingJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Формат JSON-ввода для явного column mapping, передаваемого
    /// агентом в <see cref="IngestEventLogFromAttachment"/> через mappingJson.
    /// </summary>
    private sealed record ColumnMappingInput(
        string CaseIdColumn,
        string ActivityColumn,
        string TimestampColumn,
        string? EndTimestampColumn = null,
        string? ResourceColumn = null);

    /// <summary>
    /// Резолв явного mappingJson → ColumnMapping (валидация + проверка наличия колонок в файле).
    /// (null, null) — mappingJson не задан (нормальный путь: auto-detect на входе).
    /// (null, reason) — JSON задан, но не распарсился или невалиден → отдать пользователю ошибку для правки.
    /// </summary>
    private static (ColumnMapping? Mapping, string? Reason) TryBuildExplicitMapping(
        string? mappingJson,
        ChatAttachment attachment)
    {
        if (string.IsNullOrWhiteSpace(mappingJson))
        {
            return (null, null);
        }

        ColumnMappingInput? parsed;
        try
        {
            // Missing constructor properties bind as null rather than throwing, and a JSON literal
            // null yields a null record. Both cases are caught by the required-field check below
            // instead of the JsonException handler.
            parsed = JsonSerializer.Deserialize<ColumnMappingInput>(mappingJson, MappingJsonOptions);
        }
        catch (JsonException ex)
        {
            return (null,
                "mappingJson не распарсился как JSON (" + ex.Message +
                "). Ожидается объект вида {\"caseIdColumn\":\"...\",\"activityColumn\":\"...\",\"timestampColumn\":\"...\"}.");
        }

        if (parsed is null || string.IsNullOrWhiteSpace(parsed.CaseIdColumn) ||
            string.IsNullOrWhiteSpace(parsed.ActivityColumn) ||
            string.IsNullOrWhiteSpace(parsed.TimestampColumn))
        {
            return (null, "В mappingJson обязательны непустые caseIdColumn, activityColumn и timestampColumn.");
        }

        // Pre-validate: все 3 MAIN-колонки (+ указанные optional) должны существовать в sniffed-файле.
        // Ранний отказ с человеко-понятным сообщением лучше сырой ошибки при материализации.
        var available = DeserializeColumns(attachment.SniffedColumnsJson);
        // When the sniffed column list is empty or unreadable, the existence check is skipped and
        // the explicit mapping is passed on unverified.
        if (available.Count > 0)
        {
            var missing = new[]
                {
                    parsed.CaseIdColumn,
                    parsed.ActivityColumn,
                    parsed.TimestampColumn,
                    parsed.EndTimestampColumn,
                    parsed.ResourceColumn
                }
                .Where(static column => !string.IsNullOrWhiteSpace(column))
                .Where(column => !available.Contains(column!, StringComparer.OrdinalIgnoreCase))
                .ToList();

            if (missing.Count > 0)
            {
                return (null,
                    $"Указанных колонок нет в файле: {string.Join(", ", missing)}. " +
                    $"Доступные колонки: {string.Join(", ", available)}.");
            }
        }

        return (new ColumnMapping(
            CaseIdColumn: parsed.CaseIdColumn,
            ActivityColumn: parsed.ActivityColumn,
            TimestampColumn: parsed.TimestampColumn,
            EndTimestampColumn: string.IsNullOrWhiteSpace(parsed.EndTimestampColumn) ? null : parsed.EndTimestampColumn,
            ResourceColumn: string.IsNullOrWhiteSpace(parsed.ResourceColumn) ? null : parsed.ResourceColumn,
            ObjectColumns: null), null);
    }

    /// <summary>SniffedColumnsJson: List&lt;string&gt; → IReadOnlyList&lt;string&gt;; пусто → без проверки.</summary>
    private static IReadOnlyList<string> DeserializeColumns(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            // A JSON literal null deserialises to null and becomes an empty list, which disables
            // the column check like malformed JSON does.
            return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Проверка статуса attachment для ingest: принимаем только Pending (свежий из
    /// /api/ai/chat/attachments) и Failed (повторная попытка после сбоя).
    /// Reserving (кто-то ещё держит атомарный захват) и Consumed (уже стал IngestionJob) —
    /// отказываем явным сообщением пользователю.
    /// </summary>
    private static string? ValidateLifecycleForIngest(ChatAttachment attachment)
    {
        // Only Pending and Failed may be reserved. Expired and any status not listed are rejected
        // as well, not just Reserving and Consumed.
        return attachment.Status switch
        {
            ChatAttachmentStatus.Pending => null,
            ChatAttachmentStatus.Failed => null,
            ChatAttachmentStatus.Reserving => "Вложение уже обрабатывается другим вызовом. Дождитесь завершения.",
            ChatAttachmentStatus.Consumed => "Вложение уже использовано в IngestionJob. Загрузите новый файл.",
            ChatAttachmentStatus.Expired => "Срок хранения вложения истёк. Перезагрузите файл.",
            _ => $"Неожиданный статус {attachment.Status}"
        };
    }

    /// <summary>
    /// Only concurrency conflicts are swallowed here; any other exception from SaveChangesAsync
    /// propagates to the caller. UpdatedByUserId is left as it was.
    /// </summary>
    private async Task TransitionToFailedAsync(ChatAttachment attachment, CancellationToken cancellationToken)
    {
        attachment.Status = ChatAttachmentStatus.Failed;
        attachment.UpdatedAt = DateTime.UtcNow;
        try
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // primary-error важнее.
        }
    }

    private static IReadOnlyList<AiBlock> BuildSuccessBlocks(
        ChatAttachment attachment,
        IngestionJobSnapshot result,
        string? sourceSystemTag)
    {
        // «Уже был загружен» — ТЕРМИНАЛЬНЫЙ дубликат (Completed/NoOp); не очередь и не ошибка.
        InsightBlock insight;
        // AlreadyIngested is checked before IsTerminal, so a duplicate is reported as skipped
        // regardless of its terminal flag.
        if (result.AlreadyIngested)
        {
            insight = new InsightBlock
            {
                Severity = "info",
                Title = $"Event log «{attachment.FileName}» уже был загружен",
                Description = "Файл с таким же содержимым уже импортирован ранее. Повторная загрузка пропущена — события не продублированы."
            };
        }
        else if (!result.IsTerminal)
        {
            // Фоновая очередь: прогресс публикуется на карточке процесса из IngestionJob.
            insight = new InsightBlock
            {
                Severity = "info",
                Title = $"Event log «{attachment.FileName}» поставлен в очередь загрузки",
                Description = $"Source tag: **{sourceSystemTag}**. " +
                              $"Файл большой, разбор и запись идут в фоне — прогресс виден на карточке процесса; discovery запустится автоматически."
            };
        }
        else
        {
            insight = new InsightBlock
            {
                Severity = "improvement",
                Title = $"Event log «{attachment.FileName}» загружен",
                Description = $"Source tag: **{sourceSystemTag}**. " +
                              $"Events: {result.EventsWritten}, rows parsed: {result.RowsParsed}, skipped rows: {result.SkippedRows}. " +
                              $"Discovery запущен — после завершения откройте граф процесса."
            };
        }

        ActionsBlock actionsBlock;
        // Without a DiscoveryContextId there is nothing to open, so only the insight block is
        // returned and no Actions block is emitted.
        if (result.DiscoveryContextId is { } contextId)
        {
            actionsBlock = new ActionsBlock
            {
                Actions = new[]
                {
                    new AiActionButton
                    {
                        Id = "open-discovery",
                        Label = "Открыть Discovery",
                        Style = "primary",
                        Payload = new Dictionary<string, JsonElement>
                        {
                            ["contextId"] = ToJsonElement(contextId.ToString())
                        }
                    }
                }
            };
        }
        else
        {
            return new AiBlock[] { insight };
        }

        return new AiBlock[] { insight, actionsBlock };
    }

    private string AnomalyBlock(string title, string description)
    {
        return Serialize(new AiBlock[]
        {
            new InsightBlock
            {
                Severity = "anomaly",
                Title = title,
                Description = description
            }
        });
    }

    /// <summary>
    /// Резолв attachmentId: единственное вложение сообщения → явный id.
    /// null — вложений нет/несколько, а валидный id не передан (случай для AnomalyBlock).
    /// </summary>
    private Guid? ResolveAttachmentId(string? explicitAttachmentId)
    {
        // A single attachment on the current message always wins, even when the model passes a
        // different explicit attachmentId. The explicit value is read only when the message has
        // zero or several attachments.
        if (CurrentAttachmentIds.Count == 1)
        {
            return CurrentAttachmentIds[0];
        }
        return !string.IsNullOrWhiteSpace(explicitAttachmentId) &&
               Guid.TryParse(explicitAttachmentId, out var parsed)
            ? parsed
            : null;
    }

    private string AmbiguousOrMissingAttachmentBlock(string? explicitAttachmentId)
    {
        // A non-empty explicit id reaching this point always failed to parse. With exactly one
        // message attachment, ResolveAttachmentId would have returned that attachment instead, so
        // "not a Guid" is the only remaining cause.
        if (!string.IsNullOrWhiteSpace(explicitAttachmentId))
        {
            return AnomalyBlock(
                "Некорректный attachmentId",
                $"Значение '{explicitAttachmentId}' не является Guid. Возьми id из системной секции «Прикреплённые файлы».");
        }
        if (CurrentAttachmentIds.Count == 0)
        {
            return AnomalyBlock(
                "Нет прикреплённых файлов",
                "У этого сообщения нет валидных вложений. Попроси пользователя загрузить CSV/XLSX через drag&drop в чат.");
        }
        return AnomalyBlock(
            "Уточните attachmentId",
            $"К сообщению приложено несколько файлов ({CurrentAttachmentIds.Count}). Передай конкретный attachmentId явно — список доступен в системной секции «Прикреплённые файлы».");
    }

    private static string BuildMappingHint(ChatAttachmentRef attachment, ColumnMapping? suggested)
    {
        var sb = new List<string>
        {
            $"Колонок: {attachment.SniffedColumns.Count}; preview-строк: {attachment.PreviewRows.Count}."
        };

        // A negative estimate is left out of the hint; zero is still shown.
        if (attachment.RowCountEstimate >= 0)
        {
            sb.Add($"Всего строк в файле: ~{attachment.RowCountEstimate}.");
        }

        if (suggested is not null)
        {
            sb.Add("Предложенный column mapping (auto-detected):");
            sb.Add($"• caseId → **{suggested.CaseIdColumn}**");
            sb.Add($"• activity → **{suggested.ActivityColumn}**");
            sb.Add($"• timestamp → **{suggested.TimestampColumn}**");
            if (!string.IsNullOrWhiteSpace(suggested.EndTimestampColumn))
            {
                sb.Add($"• endTimestamp → **{suggested.EndTimestampColumn}**");
            }
            if (!string.IsNullOrWhiteSpace(suggested.ResourceColumn))
            {
                sb.Add($"• resource → **{suggested.ResourceColumn}**");
            }
            sb.Add("Чтобы загрузить в BusinessProcess, вызовите IngestEventLogFromAttachment " +
                "(требует confirm и выбора целевого BP). Если auto-detect неверен — передайте свой маппинг параметром mappingJson.");
        }
        else
        {
            // Даже когда детектор не уверен — список колонок и preview выше дают агенту
            // достаточно информации, чтобы самостоятельно определить соответствие
            // ("LifecycleTransition" → activity, "TimestampUTC" → timestamp и т.п.).
            sb.Add("⚠️ Auto-detect НЕ нашёл обязательные колонки (caseId/activity/timestamp) по стандартным именам. " +
                "Определи соответствие сам по списку колонок и preview-строкам выше, при необходимости уточни у пользователя, " +
                "и вызови IngestEventLogFromAttachment с параметром mappingJson — JSON-объект вида " +
                "{\"caseIdColumn\":\"...\",\"activityColumn\":\"...\",\"timestampColumn\":\"...\"} (опционально endTimestampColumn, resourceColumn).");
        }

        // Lines are joined with "\n" into one Description, so the bullet list renders inside a
        // single insight.
        return string.Join("\n", sb);
    }

    private static IReadOnlyList<AiBlock> NoUserBlocks()
    {
        return new AiBlock[]
        {
            new InsightBlock
            {
                Severity = "anomaly",
                Title = "Не определён пользователь",
                Description = "Не получилось определить текущего пользователя — обновите страницу и попробуйте снова."
            }
        };
    }

    private static JsonElement ToJsonElement(object? value)
    {
        return JsonSerializer.SerializeToElement(value, BlockJsonOptions);
    }

    private static string Serialize(IReadOnlyList<AiBlock> blocks)
    {
        return JsonSerializer.Serialize(blocks, BlockJsonOptions);
    }
}
