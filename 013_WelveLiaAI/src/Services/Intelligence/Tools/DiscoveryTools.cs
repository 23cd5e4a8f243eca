/*
 * Exposes process-discovery operations as AI function-calling tools that return either plain text
 * or a JSON array of chat blocks. StartDiscovery drives the full ingestion path: it resolves a
 * business process, opens an Operator session, compiles a mapping, creates a push ingestion job
 * whose URL comes from the current HTTP request, starts extraction and registers a watched task.
 * RerunDiscovery instead relaunches discovery over an ingestion job that has already completed.
 * ShowGraph and the Query* tools read results from the shared discovery context store through
 * TryGetContext, each under one string key. A missing key is reported as a step not yet run, and
 * an empty list as no findings. Database and Operator work runs in an async DI scope created per
 * call, so the class keeps no per-request state of its own.
 */
using System.ComponentModel;
using System.Globalization;
using WelveLia.Application.DTOs.Intelligence;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Operator;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Mcp;
using WelveLia.AI.Services.Ingestion;

namespace WelveLia.AI.Services.Intelligence.Tools;

/// <summary>
/// AI Function Calling инструменты для pipeline process discovery.
/// Запуск анализа, запросы результатов (DFG, конформности, аномалии), визуализация графов.
/// </summary>
public class DiscoveryTools(
    IServiceProvider serviceProvider,
    ILogger<DiscoveryTools> logger,
    IDiscoveryContextStore contextStore)
{
    /// <summary>
    /// Опции сериализации JSON-блоков ответа ассистента: camelCase-имена.
    /// Используются для всех AiBlock[], которые возвращают tools окну чата.
    /// </summary>
    private static readonly JsonSerializerOptions CamelCaseJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Возвращает все инструменты класса в виде AI-функций.
    /// </summary>
    public IEnumerable<AITool> AsAITools()
    {
        // AIFunctionFactory.Create builds each tool's schema from the method's parameters and
        // their Description attributes. Renaming a parameter or editing a description therefore
        // changes what the model sees and must send, not just the C# signature.
        yield return AIFunctionFactory.Create(StartDiscovery);
        yield return AIFunctionFactory.Create(RerunDiscovery);
        yield return AIFunctionFactory.Create(GetExtractionProgress);
        yield return AIFunctionFactory.Create(ListDiscoveryRuns);
        yield return AIFunctionFactory.Create(QueryDfg);
        yield return AIFunctionFactory.Create(ShowGraph);
        yield return AIFunctionFactory.Create(QueryVariants);
        yield return AIFunctionFactory.Create(QueryConformance);
        yield return AIFunctionFactory.Create(QueryPerformance);
        yield return AIFunctionFactory.Create(QueryDrift);
        yield return AIFunctionFactory.Create(QueryAnomalies);
        yield return AIFunctionFactory.Create(QueryInsights);
        yield return AIFunctionFactory.Create(QueryActions);
        // The tools are listed in a fixed order here, and the tool list handed to the model keeps
        // that order.
        yield return AIFunctionFactory.Create(QueryRootCauses);
    }

    /// <summary>
    /// Запускает discovery pipeline на основе подключённого источника EVVIVIO Оператора.
    /// Компилирует маппинг, валидирует на sample, запускает push-извлечение, инициирует Discovery по факту доставки.
    /// </summary>
    /// <param name="connectionId">GUID подключения к Оператору.</param>
    /// <param name="description">Естественно-языковое описание, какой event log нужен.</param>
    /// <param name="businessProcessId">GUID бизнес-процесса в платформе. Если не задан, система резолвит его по точному совпадению <paramref name="processName"/> (см. <see cref="ResolveBusinessProcessAsync"/>).</param>
    /// <param name="processName">Имя процесса для анализа.</param>
    /// <param name="dataSourceId">ID DataSource из ListDataSources — выбирает конкретную интеграцию (например, Jira, 1C).</param>
    /// <param name="dateFrom">Начало периода ISO 8601 (yyyy-MM-dd). Если не задан — 30 дней назад (чтобы извлечение Оператора укладывалось в 12-минутный таймаут).</param>
    /// <param name="dateTo">Конец периода ISO 8601 (yyyy-MM-dd). Если не задан — сегодня.</param>
    /// <param name="answersJson">JSON-ответы на вопросы уточнения из предыдущей попытки compile.</param>
    [Description("Start process discovery from a connected EVVIVIO Operator data source. " +
                 "IMPORTANT: Call ListDataSources first to get the exact dataSourceId. " +
                 "businessProcessId is OPTIONAL — if omitted, it is resolved automatically by an exact " +
                 "case-insensitive match on processName. Never ask the user to paste a GUID: pass " +
                 "processName and let the tool resolve it; on ambiguity the tool returns a clickable " +
                 "process picker. " +
                 "Compiles event log mapping, validates sample with user, starts push extraction, and launches Discovery pipeline when data arrives.")]
    public async Task<string> StartDiscovery(
        [Description("Operator connection ID (GUID)")] string connectionId,
        [Description("Process name for analysis — used to resolve the business process when businessProcessId is not given")] string processName,
        [Description("Natural language description of what event log to fetch")] string description,
        [Description("Business process ID (GUID) — scope of the discovery run. OPTIONAL: omit to auto-resolve by processName; pass it only to disambiguate a specific process.")] string? businessProcessId = null,
        [Description("Data source ID from ListDataSources — specifies which integration to use (e.g. Jira, 1C). Required for reliable extraction.")] string? dataSourceId = null,
        [Description("ISO 8601 date range start (yyyy-MM-dd). If omitted, defaults to 30 days ago to keep Operator extraction within the 12-min timeout. Convert user phrases ('last month', 'last week') to explicit dates before calling.")] string? dateFrom = null,
        [Description("ISO 8601 date range end (yyyy-MM-dd). If omitted, defaults to today. Convert user phrases ('last month', 'last week') to explicit dates before calling.")] string? dateTo = null,
        [Description("JSON answers to clarification questions from previous compile attempt")] string? answersJson = null,
        CancellationToken cancellationToken = default)
    {
        // Если dateFrom не указан — по умолчанию 30 дней назад, чтобы извлечение укладывалось в таймаут Оператора.
        // Если dateTo не указан — сегодня.
        DateTime today = DateTime.UtcNow.Date;
        // With no dateFrom, the window starts 30 days before the current UTC date. A
        // caller-supplied string is used exactly as given, with no parsing or format check here.
        string effectiveDateFrom = string.IsNullOrWhiteSpace(dateFrom)
            ? today.AddDays(-30).ToString("yyyy-MM-dd")
            : dateFrom;
        // A blank dateTo becomes the current UTC date in yyyy-MM-dd. A blank dateFrom with a given
        // dateTo still yields a window starting 30 days before today, not 30 days before dateTo.
        string effectiveDateTo = string.IsNullOrWhiteSpace(dateTo)
            ? today.ToString("yyyy-MM-dd")
            : dateTo;

        // Both the raw and the effective dates are logged, so the log shows whether the defaults
        // were applied or the model supplied explicit values.
        logger.LogInformation("StartDiscovery вызван: connectionId={ConnectionId}, businessProcessId={BusinessProcessId}, processName={ProcessName}, description={Description}, dateFrom={DateFrom}(effective={EffectiveDateFrom}), dateTo={DateTo}(effective={EffectiveDateTo})",
            connectionId, businessProcessId, processName, description, dateFrom, effectiveDateFrom, dateTo, effectiveDateTo);

        // The parameters are overwritten with the effective values so that the compile and extract
        // phases below receive the same date range.
        dateFrom = effectiveDateFrom;
        dateTo = effectiveDateTo;

        // The connection id is validated before any scope or database access, so a malformed id
        // costs nothing and returns a short message.
        if (!Guid.TryParse(connectionId, out Guid connectionGuid))
            return "Невалидный ID подключения";

        // The scope lives until the method returns. The Operator session opened later is disposed
        // first, when its inner await using block ends.
        await using AsyncServiceScope scope = serviceProvider.CreateAsyncScope();
        AiDbContext dbContext;
        IMcpOperatorService mcpClient;
        IIngestionService ingestionService;
        // A missing DI registration becomes a returned chat string instead of an exception
        // escaping the tool call.
        try
        {
            dbContext = scope.ServiceProvider.GetRequiredService<AiDbContext>();
            mcpClient = scope.ServiceProvider.GetRequiredService<IMcpOperatorService>();
            ingestionService = scope.ServiceProvider.GetRequiredService<IIngestionService>();
            logger.LogInformation("DI resolved: AiDbContext, IMcpOperatorService, IIngestionService — OK");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Не удалось разрешить зависимости для StartDiscovery: {Message}", ex.Message);
            return $"Внутренняя ошибка (DI): {ex.Message}";
        }

        // The lookup is by primary key. An unknown connection ends the call before the business
        // process is resolved or any Operator traffic happens.
        OperatorConnection? connection = await dbContext.OperatorConnections.FindAsync(
            [connectionGuid], cancellationToken);
        if (connection is null)
            return "Подключение не найдено.";

        // ResolveBusinessProcessAsync returns either a process id or a NoMatch string. When
        // several processes match, that string is the serialized process-picker JSON and is
        // returned to the chat unchanged.
        var resolution = await ResolveBusinessProcessAsync(dbContext, businessProcessId, processName, cancellationToken);
        if (resolution.ProcessId is null)
            return resolution.NoMatch ?? "Не удалось определить бизнес-процесс для запуска анализа.";
        // From here on, businessProcessGuid scopes the ingestion job. Nothing checks that an
        // explicitly passed id exists in BusinessProcesses.
        Guid businessProcessGuid = resolution.ProcessId.Value;

        IMcpOperatorSession session;
        try
        {
            // A failure to open the session goes through DescribeOperatorFailure, so rate limits
            // and hidden Operator errors get their specific wording.
            session = await mcpClient.OpenSessionAsync(connection, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Не удалось открыть MCP-сессию к Оператору {ConnectionId}: {Message}", connectionGuid, ex.Message);
            return DescribeOperatorFailure("подключения к Оператору", ex);
        }

        // The session is disposed on every exit from this block, including the early returns for
        // compile errors, clarification questions and extract failures.
        await using (session)
        {
            // Фаза 1: compile — Оператор строит маппинг event log и возвращает сэмпл.
            logger.LogInformation("Фаза 1 COMPILE: начинаем для {ConnectionId}, description={Description}, dateFrom={DateFrom}, dateTo={DateTo}",
                connectionGuid, description, dateFrom, dateTo);

            CompileResult compileResult;
            try
            {
                // answersJson is passed through so that a retry after a clarification round gives
                // the Operator the user's choices. dataSourceId selects the integration when one
                // is given.
                compileResult = await session.CompileEventLogAsync(description, dateFrom, dateTo, answersJson, dataSourceId, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Compile не удался для подключения {ConnectionId}: {Message}", connectionGuid, ex.Message);
                return DescribeOperatorFailure("анализа источника данных (compile)", ex);
            }

            // The sample count is logged as 0 when Sample is null, so the log line never fails on
            // an incomplete result.
            logger.LogInformation("Compile результат: MappingId={MappingId}, Status={Status}, HasError={HasError}, NeedsClarification={NeedsClarification}, SampleCount={SampleCount}, ErrorMessage={ErrorMessage}",
                compileResult.MappingId, compileResult.Status, compileResult.HasError, compileResult.NeedsClarification,
                compileResult.Sample?.Count ?? 0, compileResult.Error?.Message);

            // The checks run in a fixed order: an Operator error wins, then a clarification
            // request, then the completeness check. An error therefore hides any questions in the
            // same result.
            if (compileResult.HasError)
                return "Оператор не смог построить маппинг: " + (compileResult.Error?.Message ?? "неизвестная ошибка");

            // A clarification is returned only when questions are actually present.
            // NeedsClarification with null Questions falls through to the completeness check.
            if (compileResult.NeedsClarification && compileResult.Questions is not null)
                return FormatClarificationForUser(compileResult.Questions);

            // Extraction needs both the mapping id and the sample. Missing either one stops the
            // flow before an ingestion job is created.
            if (compileResult.Sample is null || compileResult.MappingId is null)
                return "Оператор вернул неполный результат compile: отсутствует маппинг или сэмпл";

            // Only the first five sample events are rendered, through FormatSample.
            string sampleText = FormatSample(compileResult.Sample);
            // The base URL is taken from the current HTTP request. ResolveBaseUrl throws
            // InvalidOperationException when there is no HttpContext, and this method does not
            // catch that exception.
            string baseUrl = ResolveBaseUrl(scope.ServiceProvider);

            // Фаза 2: ingestion-job принимает push-доставку событий от Оператора.
            IngestionJobResult ingestionJob = await ingestionService.CreateJobAsync(
                new CreateIngestionJobRequest(
                    businessProcessGuid,
                    IngestionSource.OperatorPush,
                    processName,
                    null,
                    description,
                    null,
                    null,
                    connectionGuid,
                    null),
                CancellationToken.None);

            // This URL is where the Operator pushes events: the ingestion endpoint keyed by the
            // new job's id. The job's secret is sent alongside it in the extract call. The job
            // itself was created with CancellationToken.None, so a cancelled tool call does not
            // abort its creation.
            string pushUrl = $"{baseUrl}/api/v0/ingestion/{ingestionJob.JobId}";

            ExtractResult extractResult;
            try
            {
                // Extraction uses the compiled MappingId and the same effective date range as
                // compile. A thrown failure is logged at error level and described with the
                // extract phase label.
                extractResult = await session.ExtractEventLogAsync(compileResult.MappingId, pushUrl, ingestionJob.Secret, dateFrom, dateTo, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Extract не удался для маппинга {MappingId}", compileResult.MappingId);
                return DescribeOperatorFailure("запуска извлечения (extract)", ex);
            }

            // An error can also come back inside the result rather than as an exception. That case
            // returns the Operator's message without the DescribeOperatorFailure wording.
            if (extractResult.Error is not null)
                return "Ошибка извлечения: " + extractResult.Error.Message;

            logger.LogInformation("Extraction запущен: JobId={JobId}, MappingId={MappingId}, Mode={Mode}",
                extractResult.JobId, compileResult.MappingId, extractResult.Mode);

            // The watched-task id is the Operator's job id when present, otherwise the local
            // ingestion job id. Registration never fails the tool call; see
            // TryRegisterWatchedTaskAsync.
            await TryRegisterWatchedTaskAsync("extraction", extractResult.JobId ?? ingestionJob.JobId.ToString());

            // The reply tells the model to call GetExtractionProgress with the Operator's job id
            // and the original connection string. GetExtractionProgress rejects any job id that is
            // not a GUID.
            return $"Discovery инициирован для \"{processName}\".\r\n" +
                   $"\r\nСэмпл из источника:\r\n{sampleText}\r\n" +
                   $"\r\nИзвлечение запущено (Job: {extractResult.JobId}, режим push).\r\n" +
                   $"Данные передаются в WelveLia в реальном времени.\r\n" +
                   $"Используйте GetExtractionProgress(\"{extractResult.JobId}\", \"{connectionId}\") для проверки статуса.\r\n" +
                   $"Discovery pipeline запустится автоматически после получения всех данных.";
        }
    }

    /// <summary>
    /// Резолв бизнес-процесса для запуска анализа:
    /// 1. Если задан валидный <paramref name="businessProcessId"/> — используется он.
    /// 2. Иначе — точное совпадение имени без учёта регистра (<paramref name="processName"/>) с BP.
    ///    Один матч → используется он; несколько → пикер в чате, 0 → мягкий отказ.
    /// </summary>
    private async Task<(Guid? ProcessId, string? NoMatch)> ResolveBusinessProcessAsync(
        AiDbContext dbContext,
        string? businessProcessId,
        string? processName,
        CancellationToken cancellationToken = default)
    {
        // A parseable, non-empty GUID is accepted as is, with no database check. Guid.Empty and
        // unparseable strings are treated as absent, so the code falls back to matching by name.
        if (!string.IsNullOrWhiteSpace(businessProcessId) &&
            Guid.TryParse(businessProcessId, out Guid bpGuid) &&
            bpGuid != Guid.Empty)
        {
            return (ProcessId: bpGuid, NoMatch: null);
        }

        // Surrounding whitespace is trimmed before matching. A null or blank processName yields a
        // request to name the process, with no query.
        string normalized = (processName ?? string.Empty).Trim();
        if (normalized.Length == 0)
            return (ProcessId: null,
                NoMatch: "Не указан процесс. Уточните название бизнес-процесса для запуска анализа.");

        // ILIKE без wildcard-символов даёт точное совпадение без учёта регистра.
        var candidates = await dbContext.BusinessProcesses
            .Where(process => EF.Functions.ILike(process.Name, normalized))
            .OrderByDescending(process => process.CreatedAt)
            .Take(10)
            .ToListAsync(cancellationToken);

        // Exactly one match is used directly. For example, a single process stored as "Orders"
        // matches an input of "orders" because the comparison ignores case.
        if (candidates.Count == 1)
        {
            logger.LogInformation("StartDiscovery: процесс «{Name}» разрешён в BP {BpId} по имени",
                normalized, candidates[0].Id);
            return (ProcessId: candidates[0].Id, NoMatch: null);
        }

        // No match returns guidance that names CreateBusinessProcess, so the model can suggest
        // creating the process before retrying.
        if (candidates.Count == 0)
        {
            return (ProcessId: null,
                NoMatch: $"Не нашёл бизнес-процесс с именем «{normalized}». Проверьте название или создайте новый процесс (CreateBusinessProcess) перед запуском анализа.");
        }

        // Несколько кандидатов — рендер пикера с выбором конкретного businessProcessId.
        return (ProcessId: null, BuildProcessPickerBlocks(candidates, normalized));
    }

    /// <summary>
    /// Формирует блоки пикера процесса при неоднозначном совпадении имени:
    /// InsightBlock с пояснением + ActionsBlock, где каждая кнопка несёт конкретный BP GUID.
    /// Label = имя процесса + дата создания для отличия однотипных BP.
    /// </summary>
    private static string BuildProcessPickerBlocks(
        IReadOnlyList<BusinessProcess> candidates,
        string processName)
    {
        // Each button carries businessProcessId and processName in its payload, using the same
        // parameter names StartDiscovery accepts. The id is serialized as a string. The creation
        // date in the label separates processes with identical names.
        var actions = candidates.Select(process => new AiActionButton
        {
            Id = $"pick-bp-{process.Id}",
            Label = $"{process.Name} · {process.CreatedAt:yyyy-MM-dd}",
            Payload = new Dictionary<string, JsonElement>
            {
                ["businessProcessId"] = JsonSerializer.SerializeToElement(process.Id.ToString()),
                ["processName"] = JsonSerializer.SerializeToElement(process.Name)
            }
        }).ToList();

        // The order is fixed: an explanatory insight first, then the action buttons.
        AiBlock[] blocks =
        [
            new InsightBlock
            {
                Severity = "improvement",
                Title = $"Уточните процесс «{processName}»",
                Description = "Нашёл несколько подходящих процессов. Выберите нужный — запущу анализ по нему."
            },
            new ActionsBlock { Actions = actions }
        ];

        // camelCase naming matches the other block arrays this class returns to the chat window.
        return JsonSerializer.Serialize(blocks, CamelCaseJsonOptions);
    }

    /// <summary>
    /// Формирует сообщение об ошибке обращения к EVVIVIO Оператору для tool-ответа ИИ-агента.
    /// Внутренняя ошибка Оператора и HTTP 429 (повтор после задержки Retry-After) описываются отдельно;
    /// прочие исключения возвращаются с префиксом фазы.
    /// </summary>
    internal static string DescribeOperatorFailure(string phase, Exception exception)
    {
        // Only the exception's own Message is inspected. Inner exceptions are neither examined nor
        // included in the returned text.
        string message = exception.Message;

        // Оператор скрывает детали исключения за «An error occurred invoking ...» — это внутренняя ошибка,
        // а не проблема формулировки описания.
        if (message.Contains("An error occurred invoking", StringComparison.OrdinalIgnoreCase))
        {
            // The wording tells the model that rephrasing the description will not help and that
            // it must not invent a cause. The substring test above is case-insensitive.
            return
                $"Ошибка {phase}: внутренняя ошибка на стороне EVVIVIO Оператора (его сервер скрыл детали исключения). " +
                $"Причина НЕ в формулировке описания процесса — повтор с другим описанием не поможет. " +
                $"Нужна диагностика по логам EVVIVIO Оператора. Передай пользователю это дословно и не выдумывай причину.";
        }

        // The 429 case is detected by McpOperatorService.TryGetRateLimitDelay. The hidden-error
        // check runs first, so a message matching both is reported as an internal Operator error.
        if (McpOperatorService.TryGetRateLimitDelay(exception, out TimeSpan delay))
        {
            // The delay is rounded up to whole seconds. For example, 12.3 s becomes "13 seconds",
            // so the suggested retry is never earlier than the delay.
            return $"Ошибка {phase}: EVVIVIO Оператор ограничивает частоту запросов (429). " +
                   $"Подключение и данные в порядке — повтори ровно эту же операцию через {Math.Ceiling(delay.TotalSeconds):0} секунд.";
        }

        // Any other exception is returned with its raw message, prefixed by the phase label the
        // caller supplied.
        return $"Ошибка {phase}: {message}";
    }

    /// <summary>
    /// Перезапускает discovery pipeline на уже загруженных данных БЕЗ повторного извлечения из источника.
    /// Работает с существующим завершённым <see cref="IngestionJob"/>.
    /// Нужен, чтобы переподать уже ingested события после фикса/падения — вместо <see cref="StartDiscovery"/>,
    /// который заново вычитывал бы их из EVVIVIO Оператора.
    /// </summary>
    /// <param name="ingestionJobId">GUID ingestion-job. Если опущен — берётся последний завершённый job.</param>
    [Description("Re-run the Discovery pipeline on already-ingested event data WITHOUT re-fetching from the source. " +
                 "Use this to re-process events after a fix or a failed run, instead of StartDiscovery which re-extracts from the operator. " +
                 "If ingestionJobId is omitted, the latest completed ingestion job is used. " +
                 "Returns a new contextId for querying results (QueryDfg, ShowGraph, etc.).")]
    public async Task<string> RerunDiscovery(
        [Description("Ingestion job ID (GUID). Optional — if omitted, the latest completed ingestion job is used.")] string? ingestionJobId = null,
        CancellationToken cancellationToken = default)
    {
        // The DbContext and launcher come from one scope, disposed when this method returns.
        await using AsyncServiceScope scope = serviceProvider.CreateAsyncScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<AiDbContext>();
        var discoveryLauncher = scope.ServiceProvider.GetRequiredService<IDiscoveryLauncher>();

        IngestionJob? job;
        if (!string.IsNullOrWhiteSpace(ingestionJobId))
        {
            // An id that is present but malformed is reported at once. It never falls back to the
            // latest job.
            if (!Guid.TryParse(ingestionJobId, out var jobId))
                return "Невалидный ID ingestion-job.";

            // A missing job is reported with the parsed GUID, not the raw input string.
            job = await dbContext.IngestionJobs.FindAsync([jobId], cancellationToken);
            if (job is null)
                return $"Ingestion-job {jobId} не найдена.";
        }
        else
        {
            // With no id, the most recent job by CompletedAt among Completed jobs is chosen. Jobs
            // in any other status are never picked this way.
            job = await dbContext.IngestionJobs
                .Where(ingestionJob => ingestionJob.Status == IngestionStatus.Completed)
                .OrderByDescending(ingestionJob => ingestionJob.CompletedAt)
                .FirstOrDefaultAsync(cancellationToken);
            if (job is null)
                return "Нет завершённых ingestion-job для перезапуска Discovery.";
        }

        // This check matters only for an explicitly named job, since the automatic selection
        // already filters on Completed. Running, failed or pending jobs are refused with their
        // current status.
        if (job.Status != IngestionStatus.Completed)
            return $"Ingestion-job {job.Id} в статусе {job.Status} — перезапуск Discovery возможен только для завершённых (Completed).";

        logger.LogInformation("RerunDiscovery: перезапуск Discovery для ingestion-job {JobId} ({ProcessName}, {EventCount} событий)",
            job.Id, job.ProcessName, job.EventsReceived);

        DiscoveryContext result;
        try
        {
            // The initiator is the calling user when the call context holds a GUID user id.
            // Otherwise, including when no call context is set, it is the AI system actor.
            Guid actor = Guid.TryParse(IntelligenceCallContext.Current?.UserId, out Guid initiatorUserId)
                ? initiatorUserId : SystemActorIds.AiSystem;
            // Discovery is started from the stored job's business process and process name, so the
            // rerun stays in the original scope without re-extracting anything.
            result = await discoveryLauncher.StartDiscoveryFromIngestionAsync(
                job.Id, job.BusinessProcessId, actor, DiscoveryTriggerSource.AiAgentInitiated, job.ProcessName, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "RerunDiscovery: ошибка запуска Discovery для job {JobId}", job.Id);
            return $"Ошибка перезапуска Discovery: {ex.Message}";
        }

        // The new contextId comes from the launcher's result. The status shown is whatever the
        // launcher returned, which need not yet be Completed.
        return $"Discovery перезапущен на уже загруженных данных (без повторного извлечения из источника).\r\n" +
               $"  Ingestion-job: {job.Id} ({job.ProcessName}, {job.EventsReceived} событий)\r\n" +
               $"  Новый contextId: {result.Id}\r\n" +
               $"  Статус: {result.Status}\r\n" +
               $"\r\nИспользуйте contextId для запроса результатов: QueryDfg, ShowGraph, QueryVariants и др.";
    }

    /// <summary>
    /// Возвращает прогресс извлечения данных из EVVIVIO Operator.
    /// </summary>
    [Description("Check progress of an ongoing event log extraction from EVVIVIO Operator")]
    public async Task<string> GetExtractionProgress(
        [Description("Job ID from StartDiscovery")] string jobId,
        [Description("Operator connection ID")] string connectionId,
        CancellationToken cancellationToken = default)
    {
        // The job id must be a GUID but is passed on as the original string. Both ids are
        // validated before any scope is created.
        if (!Guid.TryParse(jobId, out _))
            return "Невалидный Job ID";

        if (!Guid.TryParse(connectionId, out Guid connGuid))
            return "Невалидный Connection ID";

        await using AsyncServiceScope scope = serviceProvider.CreateAsyncScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<AiDbContext>();
        var mcpClient = scope.ServiceProvider.GetRequiredService<IMcpOperatorService>();

        // Status is read through the stored connection record, so the connection must still exist
        // in the database.
        OperatorConnection? connection = await dbContext.OperatorConnections.FindAsync(
            [connGuid], cancellationToken);

        if (connection is null)
            return "Подключение не найдено.";

        ExtractionStatusResult status;
        try
        {
            // Unlike the StartDiscovery phases, failures here return the raw exception message
            // rather than going through DescribeOperatorFailure.
            status = await mcpClient.GetExtractionStatusAsync(connection, jobId, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Ошибка получения статуса извлечения {JobId}", jobId);
            return $"Ошибка получения статуса: {ex.Message}";
        }

        // Progress is delivered over total, for example 250 of 1000 gives 25%. A total of 0
        // reports 0% and avoids dividing by zero.
        double percentComplete = status.TotalEvents > 0
            ? (double)status.EventsDelivered / status.TotalEvents * 100
            : 0;

        // The error and canResume lines are always emitted. They are left blank when there is no
        // error or resume is not possible, so the reply has a constant number of lines.
        return $"Статус извлечения (Job: {status.JobId}):\r\n" +
               $"  Статус: {status.Status}\r\n" +
               $"  Извлечено: {status.EventsExtracted} событий\r\n" +
               $"  Доставлено: {status.EventsDelivered} из {status.TotalEvents} ({percentComplete:F0}%)\r\n" +
               $"  {(status.Error is not null ? "Ошибка: " + status.Error : "")}\r\n" +
               $"  {(status.CanResume ? "Можно продолжить (canResume=true)" : "")}";
    }

    /// <summary>
    /// Возвращает список последних запусков discovery pipeline.
    /// </summary>
    [Description("Lists recent Discovery pipeline runs. Returns contextId (use it for QueryDfg, QueryConformance, etc.), process name, status, and timing.")]
    public async Task<string> ListDiscoveryRuns(
        [Description("Max number of runs to return (default 5)")] int count = 5,
        CancellationToken cancellationToken = default)
    {
        await using AsyncServiceScope scope = serviceProvider.CreateAsyncScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<AiDbContext>();

        // count goes straight to Take, and runs are ordered newest first by StartedAt regardless
        // of status. A count of 0 gives an empty list and the "no runs" reply.
        List<DiscoveryPipelineRun> runs = await dbContext.DiscoveryPipelineRuns
            .OrderByDescending(run => run.StartedAt)
            .Take(count)
            .ToListAsync(cancellationToken);

        if (runs.Count == 0)
            return "Нет завершённых Discovery запусков.";

        var sb = new StringBuilder();
        sb.AppendLine($"Последние Discovery запуски ({runs.Count}):");
        foreach (var run in runs)
        {
            // The duration is shown in seconds with one decimal, for example 1500 ms gives "1.5s".
            // A run with no recorded duration shows a dash.
            string duration = run.DurationMs.HasValue ? $"{run.DurationMs / 1000.0:F1}s" : "—";
            string errorSuffix = run.Error is not null ? " ОШИБКА: " + run.Error : "";
            sb.AppendLine($"  - contextId: {run.Id}");
            // Missing process name and data source type are shown as dashes, so the line layout
            // stays the same for every run.
            sb.AppendLine($"    Процесс: {run.ProcessName ?? "—"}, Статус: {run.Status}, Источник: {run.DataSourceType ?? "—"}");
            // StartedAt uses the general short "g" format of the current culture, so the output
            // varies with the server's culture settings.
            sb.AppendLine($"    Запуск: {run.StartedAt:g}, Длительность: {duration}{errorSuffix}");
        }

        sb.AppendLine();
        sb.AppendLine("Используйте contextId для запроса результатов: QueryDfg, QueryConformance, QueryPerformance и др.");
        return sb.ToString();
    }

    /// <summary>Форматирует вопросы уточнения для пользователя.</summary>
    private static string FormatClarificationForUser(IReadOnlyList<ClarificationQuestion> questions)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Мне нужны уточнения перед продолжением:");
        sb.AppendLine();

        foreach (ClarificationQuestion question in questions)
        {
            // Each question is bolded in markdown, followed by its options, if any, as an indented
            // list.
            sb.AppendLine($"**{question.Question}**");
            if (question.Options is not null)
            {
                foreach (string? option in question.Options)
                {
                    // The option equal to the question's Default gets a "recommended" suffix. The
                    // comparison is ordinal string equality.
                    sb.AppendLine($"  - {option}{(option == question.Default ? " (рекомендуется)" : "")}");
                }
            }

            sb.AppendLine();
        }

        // The closing line asks the user to answer. The model is expected to pass those answers
        // back as answersJson on the next StartDiscovery call.
        sb.AppendLine("Ответьте, и я повторю попытку с вашими выбором.");
        return sb.ToString();
    }

    /// <summary>Форматирует sample для отображения пользователю.</summary>
    private static string FormatSample(IReadOnlyList<SampleEvent> sample)
    {
        var sb = new StringBuilder();
        // At most five events are shown, whatever the sample size. A missing resource is rendered
        // as "?".
        foreach (SampleEvent? evt in sample.Take(5))
        {
            sb.AppendLine($"  {evt.CaseId}: {evt.Activity} ({evt.Timestamp}) by {evt.Resource ?? "?"}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Запрашивает DFG (Directly-Follows Graph) из завершённого discovery pipeline.
    /// </summary>
    [Description("Queries the Directly-Follows Graph from a completed Discovery pipeline. " +
                 "Shows activities, transitions and frequencies.")]
    public Task<string> QueryDfg(
        [Description("Discovery context ID (GUID)")] string contextId)
    {
        // TryGetContext always sets the error text when it returns a null context, which is why
        // the null-forgiving operator is applied to error here.
        var (context, error) = TryGetContext(contextId);
        if (context is null) return Task.FromResult(error!);

        // "mining.dfg" is the context key holding the graph. A null value means that pipeline step
        // has not produced it yet, not that the graph is empty.
        var dfg = context.Get<WelveLia.Mining.Models.DirectlyFollowsGraph>("mining.dfg");
        if (dfg is null)
            return Task.FromResult("DFG ещё не построен. Pipeline может быть в процессе выполнения.");

        var sb = new StringBuilder();
        sb.AppendLine($"DFG для процесса \"{context.ProcessName}\":");
        sb.AppendLine($"Узлы ({dfg.Nodes.Count}):");
        // Nodes are listed by descending frequency. START and END markers are added when a node
        // has those flags, and a node can carry both.
        foreach (var node in dfg.Nodes.OrderByDescending(n => n.Frequency))
        {
            var markers = new List<string>();
            if (node.IsStart) markers.Add("START");
            if (node.IsEnd) markers.Add("END");
            string markerSuffix = markers.Count > 0 ? " [" + string.Join(",", markers) + "]" : "";
            // The average duration is shown in whole minutes, so anything under 30 seconds prints
            // as 0.
            sb.AppendLine($"  - {node.ActivityName}: {node.Frequency} раз, avg={node.AvgDuration.TotalMinutes:F0} мин{markerSuffix}");
        }

        sb.AppendLine($"Переходы ({dfg.Edges.Count}):");
        // Edges are also sorted by descending frequency. Every node and edge is listed, with no
        // limit on count.
        foreach (var edge in dfg.Edges.OrderByDescending(e => e.Frequency))
        {
            sb.AppendLine($"  - {edge.Source} → {edge.Target}: {edge.Frequency} раз, avg={edge.AvgDuration.TotalMinutes:F0} мин");
        }

        return Task.FromResult(sb.ToString());
    }

    /// <summary>
    /// Показывает интерактивную визуализацию графа процесса в чате.
    /// Рендерит DFG из результатов discovery pipeline — интерактивный граф с нодами-активностями
    /// и рёбрами-переходами, цветовой кодировкой (частота/длительность/узкие места),
    /// подсветкой путей, фильтрацией по покрытию.
    /// </summary>
    [Description("Show an interactive process graph (DFG) visualization in the chat. " +
                 "Use after QueryDfg when the user wants to SEE the graph, not just read about it. " +
                 "Parameters control filtering, highlighting, and layout of the visualization.")]
    public Task<string> ShowGraph(
        [Description("Discovery context ID (GUID)")] string contextId,
        [Description("Event coverage: % of event volume to show (0-100, default 100 = whole process). Lower = connected core covering N% of events; graph stays connected.")] int nodeCoverage = 100,
        [Description("Transition coverage: % of transition volume among shown nodes (0-100, default 100 = all)")] int edgeCoverage = 100,
        [Description("Color scheme: frequency (default), duration, bottleneck")] string colorBy = "frequency",
        [Description("Layout direction: dagre-tb (top-bottom, default) or dagre-lr (left-right)")] string layout = "dagre-tb",
        [Description("Highlight specific nodes by activity name")] string[]? highlightNodes = null,
        [Description("Highlight a path (ordered list of activity names)")] string[]? highlightPath = null,
        [Description("Title for the graph visualization")] string? title = null
    )
    {
        var (context, error) = TryGetContext(contextId);
        // Unlike the other tools, this one falls back to a generic message instead of relying on
        // error being non-null.
        if (context is null) return Task.FromResult(error ?? "Неизвестная ошибка");

        var dfg = context.Get<WelveLia.Mining.Models.DirectlyFollowsGraph>("mining.dfg");
        if (dfg is null)
            return Task.FromResult("DFG ещё не построен. Pipeline может быть в процессе выполнения.");

        var sb = new StringBuilder();
        sb.AppendLine($"Узлов: {dfg.Nodes.Count}, переходов: {dfg.Edges.Count}.");
        // The coverage line appears only when some filtering was requested. It shows the raw
        // parameters, before the clamping applied to the block config below.
        if (nodeCoverage < 100 || edgeCoverage < 100)
            sb.AppendLine($"Покрытие: события {nodeCoverage}%, переходы {edgeCoverage}%.");
        if (highlightNodes is { Length: > 0 })
            sb.AppendLine($"Подсвечены узлы: {string.Join(", ", highlightNodes)}.");
        if (highlightPath is { Length: > 0 })
            sb.AppendLine($"Подсвечен путь: {string.Join(" → ", highlightPath)}.");

        // A graph block plus an insight block. The coverage values in the config are clamped to
        // 0–100, so a request for 150 renders as 100. colorBy and layout are passed through
        // without checking them against the listed choices.
        var blocks = new AiBlock[]
        {
            new GraphBlock
            {
                // The block carries the contextId rather than the graph data. Whatever renders
                // this block must load the DFG itself, while the context is still in the store.
                ContextId = contextId,
                GraphType = "dfg",
                Title = title ?? $"DFG · {context.ProcessName}",
                Config = new GraphDisplayConfig
                {
                    NodeCoverage = Math.Clamp(nodeCoverage, 0, 100),
                    EdgeCoverage = Math.Clamp(edgeCoverage, 0, 100),
                    HighlightNodes = highlightNodes,
                    HighlightPath = highlightPath,
                    ColorBy = colorBy,
                    Layout = layout
                }
            },
            new InsightBlock
            {
                Severity = "improvement",
                Title = $"DFG построен для процесса «{context.ProcessName}»",
                Description = sb.ToString().TrimEnd()
            }
        };

        return Task.FromResult(JsonSerializer.Serialize(blocks, CamelCaseJsonOptions));
    }

    /// <summary>
    /// Запрашивает варианты процесса (уникальные пути исполнения).
    /// </summary>
    [Description("Queries process variants (unique execution paths) from a completed Discovery pipeline.")]
    public Task<string> QueryVariants(
        [Description("Discovery context ID (GUID)")] string contextId)
    {
        // Uses the same context lookup, and the same separation of missing versus empty results,
        // as the other query tools.
        var (context, error) = TryGetContext(contextId);
        if (context is null) return Task.FromResult(error!);

        var variants = context.Get<IReadOnlyList<WelveLia.Mining.Models.ProcessVariant>>("mining.variants");
        if (variants is null)
            return Task.FromResult("Варианты ещё не извлечены. Pipeline может быть в процессе выполнения.");

        if (variants.Count == 0)
            return Task.FromResult("Варианты процесса не обнаружены.");

        var sb = new StringBuilder();
        sb.AppendLine($"Варианты процесса \"{context.ProcessName}\" ({variants.Count}):");
        // Only the first 20 variants are listed, in the stored order. Any remainder is summarized
        // as a count.
        foreach (var v in variants.Take(20))
        {
            string seq = string.Join(" → ", v.ActivitySequence);
            // The percentage uses one decimal in the current culture. The activity sequence is
            // joined with arrows.
            sb.AppendLine($"  - [{v.CaseCount} раз, {v.FrequencyPercent:F1}%] {seq}");
        }
        if (variants.Count > 20)
            sb.AppendLine($"  ... и ещё {variants.Count - 20} вариантов");

        return Task.FromResult(sb.ToString());
    }

    /// <summary>
    /// Запрашивает результаты проверки конформности: fitness, метод и отклонения.
    /// </summary>
    [Description("Queries conformance checking results: fitness score, method used, and deviations from the process model.")]
    public Task<string> QueryConformance(
        [Description("Discovery context ID (GUID)")] string contextId)
    {
        var (context, error) = TryGetContext(contextId);
        if (context is null) return Task.FromResult(error!);

        // A missing fitness reads as 0, so the check below treats "no method and zero fitness" as
        // not yet run. A real fitness of 0 with a method recorded is still reported.
        double fitness = context.GetValueOrDefault<double>("mining.fitness");
        string? method = context.Get<string>("conformance.method");
        var deviations = context.Get<IReadOnlyList<WelveLia.Mining.Models.ConformanceDeviation>>("conformance.deviations");

        if (method is null && fitness == 0)
            return Task.FromResult("Conformance checking ещё не выполнен.");

        var sb = new StringBuilder();
        sb.AppendLine($"Conformance для \"{context.ProcessName}\":");
        // Invariant culture keeps the decimal separator a dot, for example 0.8731 prints as
        // "0.8731" on any server locale.
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"  Fitness: {fitness:F4}"));
        sb.AppendLine($"  Метод: {method ?? "не определён"}");

        if (deviations is { Count: > 0 })
        {
            sb.AppendLine($"  Отклонения ({deviations.Count}):");
            // Up to 20 deviations are listed in stored order. The actual activity appears only
            // when recorded, since skipped steps may have none.
            foreach (var deviation in deviations.Take(20))
            {
                string actual = deviation.ActualActivity is not null ? ", фактически: " + deviation.ActualActivity : "";
                sb.AppendLine($"    - [{deviation.CaseId}] {deviation.DeviationType} на позиции {deviation.TracePosition}: ожидалось {deviation.ExpectedActivity}{actual}");
            }
            if (deviations.Count > 20)
                sb.AppendLine($"    ... и ещё {deviations.Count - 20} отклонений");
        }
        else
        {
            sb.AppendLine("  Отклонений не обнаружено.");
        }

        return Task.FromResult(sb.ToString());
    }

    /// <summary>
    /// Запрашивает анализ производительности: длительности кейсов и активностей, узкие места.
    /// </summary>
    [Description("Queries performance analysis: activity durations, bottlenecks, case duration distribution, and throughput.")]
    public Task<string> QueryPerformance(
        [Description("Discovery context ID (GUID)")] string contextId)
    {
        var (context, error) = TryGetContext(contextId);
        if (context is null) return Task.FromResult(error!);

        var performance = context.Get<WelveLia.Mining.Models.PerformanceAnalysisResult>("mining.performanceAnalysis");
        if (performance is null)
            return Task.FromResult("Анализ производительности ещё не выполнен.");

        var sb = new StringBuilder();
        sb.AppendLine($"Производительность процесса \"{context.ProcessName}\":");

        // Case-duration statistics are printed as they come, each formatted by FormatDuration into
        // days, hours or minutes.
        var durations = performance.CaseDurations;
        sb.AppendLine($"  Длительность кейсов ({durations.TotalCases} кейсов):");
        sb.AppendLine($"    Min: {FormatDuration(durations.Min)}, Max: {FormatDuration(durations.Max)}");
        sb.AppendLine($"    Медиана: {FormatDuration(durations.Median)}, Среднее: {FormatDuration(durations.Avg)}");
        sb.AppendLine($"    P90: {FormatDuration(durations.P90)}, P95: {FormatDuration(durations.P95)}");

        sb.AppendLine("  Активности по времени (bottlenecks первыми):");
        // The top 15 activities by average sojourn time are listed first as bottlenecks. Waiting
        // time appears only when it was computed.
        foreach (var activityPerf in performance.ActivityPerformances.OrderByDescending(a => a.AvgSojournTime).Take(15))
        {
            string waiting = activityPerf.AvgWaitingTime.HasValue
                ? ", ожидание: " + FormatDuration(activityPerf.AvgWaitingTime.Value)
                : "";
            sb.AppendLine($"    - {activityPerf.Activity}: sojourn={FormatDuration(activityPerf.AvgSojournTime)}{waiting} ({activityPerf.Count} раз)");
        }

        return Task.FromResult(sb.ToString());
    }

    /// <summary>
    /// Запрашивает результаты обнаружения дрифта процесса.
    /// </summary>
    [Description("Queries process drift detection results: structural/frequency/performance drift scores, new and removed variants, duration changes.")]
    public Task<string> QueryDrift(
        [Description("Discovery context ID (GUID)")] string contextId)
    {
        var (context, error) = TryGetContext(contextId);
        if (context is null) return Task.FromResult(error!);

        // "drift.report" is the context key for the drift result.
        var report = context.Get<WelveLia.AI.Services.Discovery.Models.DriftReport>("drift.report");
        if (report is null)
            return Task.FromResult("Drift detection ещё не выполнен.");

        var sb = new StringBuilder();
        sb.AppendLine($"Drift Report для \"{context.ProcessName}\":");

        // The first run for a process has no prior run to compare with, so only the baseline
        // notice is returned.
        if (report.IsBaseline)
        {
            sb.AppendLine("  Это базовый (первый) запуск — дрифт не вычисляется.");
            return Task.FromResult(sb.ToString());
        }

        // The three drift scores use two decimals in invariant culture.
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"  Structural Drift: {report.StructuralDriftScore:F2}"));
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"  Frequency Drift: {report.FrequencyDriftScore:F2}"));
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"  Performance Drift: {report.PerformanceDriftScore:F2}"));

        // New and removed variants are each capped at ten entries. The header still shows the full
        // count.
        if (report.NewVariants.Count > 0)
        {
            sb.AppendLine($"  Новые варианты ({report.NewVariants.Count}):");
            foreach (string variant in report.NewVariants.Take(10))
                sb.AppendLine($"    + {variant}");
        }

        if (report.RemovedVariants.Count > 0)
        {
            sb.AppendLine($"  Исчезнувшие варианты ({report.RemovedVariants.Count}):");
            foreach (string variant in report.RemovedVariants.Take(10))
                sb.AppendLine($"    - {variant}");
        }

        if (report.DurationChanges.Count > 0)
        {
            sb.AppendLine($"  Изменения длительности ({report.DurationChanges.Count}):");
            // Changes are ranked by absolute relative change, so large drops and large rises rank
            // together. The format forces a sign: 0.5 prints "+0.5x", -0.4 prints "-0.4x", and
            // zero prints "+0.0x".
            foreach (var durationChange in report.DurationChanges.OrderByDescending(c => Math.Abs(c.RelativeChange)).Take(10))
            {
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                    $"    - {durationChange.StepName}: {FormatDuration(durationChange.OldDuration)} -> {FormatDuration(durationChange.NewDuration)} ({durationChange.RelativeChange:+0.0;-0.0}x)"));
            }
        }

        return Task.FromResult(sb.ToString());
    }

    /// <summary>
    /// Запрашивает обнаруженные аномалии процесса, сгруппированные по критичности.
    /// </summary>
    [Description("Queries detected process anomalies: rare variants, duration outliers, SLA violations with severity levels.")]
    public Task<string> QueryAnomalies(
        [Description("Discovery context ID (GUID)")] string contextId)
    {
        var (context, error) = TryGetContext(contextId);
        if (context is null) return Task.FromResult(error!);

        // "anomaly.results" holds the detected anomalies. A null value means the detection step
        // has not run.
        var anomalies = context.Get<IReadOnlyList<PigAnomaly>>("anomaly.results");
        if (anomalies is null)
            return Task.FromResult("Anomaly detection ещё не выполнен.");

        if (anomalies.Count == 0)
            return Task.FromResult("Аномалий не обнаружено.");

        var sb = new StringBuilder();
        sb.AppendLine($"Аномалии процесса \"{context.ProcessName}\" ({anomalies.Count}):");
        // Groups are ordered High, then Medium, then every other severity string. The comparison
        // is case-sensitive, so "high" ranks with the others. Severities ranked alike keep the
        // order in which they first appear.
        foreach (var group in anomalies
                     .GroupBy(anomaly => anomaly.Severity)
                     .OrderByDescending(g => g.Key == "High" ? 2 : g.Key == "Medium" ? 1 : 0))
        {
            sb.AppendLine($"  [{group.Key}] ({group.Count()}):");
            // At most ten anomalies are shown per severity group. The group header shows the full
            // group count.
            foreach (var anomaly in group.Take(10))
            {
                sb.AppendLine($"    - [{anomaly.Type}] {anomaly.AffectedEntity}: {anomaly.Description}");
            }
        }

        return Task.FromResult(sb.ToString());
    }

    /// <summary>
    /// Запрашивает сгенерированные инсайты pipeline (кроме скрытых пользователем).
    /// </summary>
    [Description("Queries AI-generated insights from the Discovery pipeline: findings, recommendations, and severity levels.")]
    public Task<string> QueryInsights(
        [Description("Discovery context ID (GUID)")] string contextId)
    {
        var (context, error) = TryGetContext(contextId);
        if (context is null) return Task.FromResult(error!);

        // "insight.results" holds the generated insights. A null value means generation has not
        // run.
        var insights = context.Get<IReadOnlyList<PigInsight>>("insight.results");
        if (insights is null)
            return Task.FromResult("Insight generation ещё не выполнен.");

        if (insights.Count == 0)
            return Task.FromResult("Инсайтов не сгенерировано.");

        var sb = new StringBuilder();
        sb.AppendLine($"Инсайты для \"{context.ProcessName}\" ({insights.Count}):");
        // Dismissed insights are skipped in the listing, but the header count above includes them.
        foreach (var insight in insights.Where(i => !i.IsDismissed))
        {
            sb.AppendLine($"  [{insight.Severity}] {insight.Title}");
            sb.AppendLine($"    Категория: {insight.Category}");
            sb.AppendLine($"    {insight.Description}");
            // Recommendations are formatted by InsightRecommendations.FormatForPrompt. When it
            // returns null, the line is omitted.
            string? recommendations = InsightRecommendations.FormatForPrompt(insight.Recommendations);
            if (recommendations is not null)
                sb.AppendLine($"    Рекомендации: {recommendations}");
            sb.AppendLine();
        }

        return Task.FromResult(sb.ToString());
    }

    /// <summary>
    /// Запрашивает рекомендованные действия автономного цикла.
    /// </summary>
    [Description("Queries recommended actions from the autonomous loop: action type, approval tier, status, and reasoning.")]
    public Task<string> QueryActions(
        [Description("Discovery context ID (GUID)")] string contextId)
    {
        var (context, error) = TryGetContext(contextId);
        if (context is null) return Task.FromResult(error!);

        // "action.requests" holds the action requests. Null means the implementation step has not
        // run.
        var actions = context.Get<IReadOnlyList<PigActionRequest>>("action.requests");
        if (actions is null)
            return Task.FromResult("Implementation module ещё не выполнен.");

        if (actions.Count == 0)
            return Task.FromResult("Действий не рекомендовано.");

        var sb = new StringBuilder();
        sb.AppendLine($"Рекомендованные действия для \"{context.ProcessName}\" ({actions.Count}):");
        // Every action is listed, with no cap. The result line appears only when a result message
        // exists.
        foreach (var action in actions)
        {
            sb.AppendLine($"  - [{action.Tier}] {action.ActionType} — {action.Status}");
            sb.AppendLine($"    Обоснование: {action.Reasoning}");
            if (action.ResultMessage is not null)
                sb.AppendLine($"    Результат: {action.ResultMessage}");
        }

        return Task.FromResult(sb.ToString());
    }

    /// <summary>
    /// Запрашивает результаты анализа корневых причин, по убыванию уверенности.
    /// </summary>
    [Description("Queries root cause analysis results: identified causes of process deviations with confidence scores and evidence.")]
    public Task<string> QueryRootCauses(
        [Description("Discovery context ID (GUID)")] string contextId)
    {
        var (context, error) = TryGetContext(contextId);
        if (context is null) return Task.FromResult(error!);

        // "rca.rootCauses" holds the root causes. Null means root cause analysis has not run.
        var rootCauses = context.Get<IReadOnlyList<RootCause>>("rca.rootCauses");
        if (rootCauses is null)
            return Task.FromResult("Root cause analysis ещё не выполнен.");

        if (rootCauses.Count == 0)
            return Task.FromResult("Корневые причины не идентифицированы.");

        var sb = new StringBuilder();
        sb.AppendLine($"Корневые причины для \"{context.ProcessName}\" ({rootCauses.Count}):");
        // Causes are sorted by descending confidence, printed with two decimals in invariant
        // culture. Each one shows affected cases and total occurrences from its evidence.
        foreach (var rootCause in rootCauses.OrderByDescending(r => r.Confidence))
        {
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"  [{rootCause.Category}] {rootCause.Title} (confidence: {rootCause.Confidence:F2})"));
            sb.AppendLine($"    {rootCause.Description}");
            if (rootCause.RelatedActivity is not null)
                sb.AppendLine($"    Связанная активность: {rootCause.RelatedActivity}");
            sb.AppendLine($"    Затронуто кейсов: {rootCause.Evidence.AffectedCases}, occurrences: {rootCause.Evidence.TotalOccurrences}");
        }

        return Task.FromResult(sb.ToString());
    }

    /// <summary>
    /// Резолвит base URL из HTTP-запроса текущего scope.
    /// </summary>
    private static string ResolveBaseUrl(IServiceProvider scopeProvider)
    {
        // The accessor comes from the caller's scope. With no active HTTP request, for example on
        // a background thread, this throws instead of guessing a host.
        var request = scopeProvider.GetRequiredService<Microsoft.AspNetCore.Http.IHttpContextAccessor>()
                          .HttpContext?.Request
                      ?? throw new InvalidOperationException("Нет HTTP-контекста для определения base URL");
        // Only scheme and host, including any port, are used. PathBase is not included, so the
        // push URL is built from the host root.
        return $"{request.Scheme}://{request.Host}";
    }

    /// <summary>
    /// Попытка разрешить discovery контекст по ID.
    /// </summary>
    private (DiscoveryContext? Context, string? Error) TryGetContext(string contextId)
    {
        // Every query tool goes through this check. A non-GUID id never reaches the store.
        if (!Guid.TryParse(contextId, out Guid parsedId))
            return (null, "Невалидный Context ID");

        // The store lookup is by parsed id. A null result covers both expired contexts and
        // contexts that never existed; the message says so and points to RerunDiscovery.
        var context = contextStore.Get(parsedId);
        if (context is null)
            return (null, "Discovery контекст не найден или истёк (TTL 2 часа, либо Discovery ещё не запускался). Вызовите RerunDiscovery для перезапуска пайплайна на уже загруженных данных, дождитесь статуса Completed и повторите запрос с новым contextId из его результата.");

        return (context, null);
    }

    /// <summary>
    /// Регистрирует background-задачу в watcher-е для отслеживания её состояния.
    /// Безопасно: если IntelligenceCallContext не установлен или регистрация упала — просто логгируем,
    /// извлечение продолжается как обычно.
    /// </summary>
    private async Task TryRegisterWatchedTaskAsync(string taskType, string externalTaskId)
    {
        // With no call context there is nothing to link the watch to, so registration is skipped.
        // This is logged at debug level only.
        var callContext = IntelligenceCallContext.Current;
        if (callContext is null)
        {
            logger.LogDebug("IntelligenceCallContext не установлен, пропускаем регистрацию watched task");
            return;
        }

        try
        {
            // Registration uses its own scope, independent of the caller's, and
            // CancellationToken.None, so it is not cut short by the tool call's cancellation.
            await using AsyncServiceScope watchScope = serviceProvider.CreateAsyncScope();
            var registrar = watchScope.ServiceProvider.GetRequiredService<Watcher.WatchRegistrar>();
            // The request ties the external task to the conversation, user, page and discovery
            // context taken from the current call context.
            await registrar.RegisterAsync(
                new Watcher.WatchRegistrationRequest
                {
                    ConversationId = callContext.SessionId,
                    TaskType = taskType,
                    ExternalTaskId = externalTaskId,
                    UserId = callContext.UserId,
                    PageId = callContext.PageId,
                    DiscoveryContextId = callContext.DiscoveryContextId,
                },
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Any registration failure is only logged. The extraction already started is
            // unaffected and the tool still returns success.
            logger.LogWarning(ex, "Не удалось зарегистрировать watched task для {TaskType}", taskType);
        }
    }

    /// <summary>
    /// Picks the largest unit that reaches 1. For example, 36 h gives "1.5д", 90 min gives "1.5ч"
    /// and 45 min gives "45мин". Negative durations fall through to minutes.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalDays >= 1)
            return string.Format(CultureInfo.InvariantCulture, "{0:F1}д", duration.TotalDays);
        if (duration.TotalHours >= 1)
            return string.Format(CultureInfo.InvariantCulture, "{0:F1}ч", duration.TotalHours);
        return string.Format(CultureInfo.InvariantCulture, "{0:F0}мин", duration.TotalMinutes);
    }
}
