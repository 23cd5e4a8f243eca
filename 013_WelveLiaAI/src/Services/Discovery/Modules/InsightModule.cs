/*
 * Turns the results that earlier discovery modules left in the shared context, plus directive,
 * step and variant rows from the database, into a text prompt. It asks the LLM for a JSON list of
 * insights, normalises each one and upserts them through the finding lifecycle service. The
 * upserted findings are stored under "insight.results". The AI-configuration check runs before any
 * database or LLM work. When generation fails, a single fixed-key degraded finding is persisted
 * instead, or an empty list if even that fails. Every path returns one "InsightsGenerated" signal,
 * so the pipeline never stalls on this module.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Discovery.Models;
using WelveLia.AI.Services.Intelligence;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Discovery-модуль генерации human-readable insights на основе аномалий, drift-анализа и
/// результатов директив.
/// </summary>
/// <remarks>
/// <para>
/// Реагирует на сигнал <c>DirectivesEvaluated</c> и использует результаты, которые предыдущие
/// модули положили в разделяемый контекст (ключи <c>anomaly.results</c>, <c>drift.report</c>,
/// <c>mining.performanceAnalysis</c>, <c>rca.rootCauses</c>). Модуль не вычисляет эти метрики
/// сам — только собирает их в prompt для LLM.
/// </para>
/// <para>
/// Вызов LLM оборачивается в <c>try/catch</c> с деградированным fallback: вместо инсайтов
/// сохраняется один <c>ProcessHealth</c>-инсайт с <c>Severity = "Info"</c>, чтобы дешборд
/// всегда мог отобразить статус попытки анализа.
/// </para>
/// </remarks>
public sealed class InsightModule : IDiscoveryModule
{
    /// <summary>
    /// Read only while building the prompt, for the directive execution, process step and process
    /// variant queries.
    /// </summary>
    private readonly AiDbContext _dbContext;
    private readonly ILLMService _llmService;
    private readonly IAiServiceFactory _aiServiceFactory;
    /// <summary>
    /// Receives both the normal narrations and the degraded fallback narration, so both paths
    /// produce findings through the same upsert.
    /// </summary>
    private readonly IFindingLifecycleService _findingLifecycle;
    private readonly ILogger<InsightModule> _logger;

    /// <summary>Создаёт новое обогащение инсайтами.</summary>
    /// <param name="dbContext">
    /// Контекст БД: модулю нужны <c>PigDirectiveExecutions</c>, <c>PigProcessSteps</c> и
    /// <c>PigProcessVariants</c>, которые не кладутся в <see cref="DiscoveryContext"/> предыдущими
    /// модулями.
    /// </param>
    /// <param name="llmService">Сервис вызова LLM.</param>
    /// <param name="aiServiceFactory">Проверка, сконфигурирован ли ИИ-бэкенд.</param>
    /// <param name="findingLifecycle">Сервис upsert новых инсайтов в persistence.</param>
    /// <param name="logger">Логгер, в который пишутся диагностические сообщения.</param>
    public InsightModule(
        AiDbContext dbContext,
        ILLMService llmService,
        IAiServiceFactory aiServiceFactory,
        IFindingLifecycleService findingLifecycle,
        ILogger<InsightModule> logger)
    {
        _dbContext = dbContext;
        _llmService = llmService;
        _aiServiceFactory = aiServiceFactory;
        _findingLifecycle = findingLifecycle;
        _logger = logger;
    }

    /// <summary>Человекочитаемое имя модуля в каталоге.</summary>
    public string Name => "InsightGeneration";

    /// <summary>Краткий смысл модуля для wizard-предпросмотра и реестра.</summary>
    public string Purpose => "Сгенерировать human-readable insights из аномалий, дрифтов и результатов directives";

    /// <summary>Реагирует на <c>DirectivesEvaluated</c>.</summary>
    public IReadOnlyList<string> ReactsTo => ["DirectivesEvaluated"];

    /// <summary>Эмитит <c>InsightsGenerated</c>.</summary>
    public IReadOnlyList<string> Produces => ["InsightsGenerated"];

    /// <summary>
    /// Запрашивает LLM на основе собранных контекстных данных и сохраняет инсайты.
    /// </summary>
    /// <param name="signal">Сигнал <c>DirectivesEvaluated</c>.</param>
    /// <param name="context">Разделяемый контекст; требует <c>pig.processMapId</c> как минимум.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Один сигнал <c>InsightsGenerated</c>.</returns>
    public async Task<IReadOnlyList<Signal>> ProcessAsync(
        Signal signal,
        DiscoveryContext context,
        CancellationToken cancellationToken)
    {
        // When no AI backend is configured, nothing is queried or stored and "insight.results"
        // stays unset, so consumers must treat a missing key as "not generated".
        if (!await _aiServiceFactory.IsAiConfiguredAsync(cancellationToken))
        {
            _logger.LogDebug("InsightGeneration: ИИ не сконфигурирован — генерация инсайтов пропущена");
            return [Signal.Create("InsightsGenerated", context.Id)];
        }

        try
        {
            // An empty Guid is treated as no process map; findings are keyed to a map, so
            // generation stops here and "insight.results" is left unset.
            var pigMapId = context.GetValueOrDefault<Guid>("pig.processMapId");
            if (pigMapId == Guid.Empty)
            {
                _logger.LogWarning("PigMapId не найден — пропускаем генерацию insights");
                return [Signal.Create("InsightsGenerated", context.Id)];
            }

            // GenerateInsightsAsync catches its own failures, so the stored list may hold normal
            // findings, the single degraded finding, or nothing at all.
            var results = await GenerateInsightsAsync(context, pigMapId, cancellationToken);

            // Stored only when generation returns; an exception thrown before this point leaves
            // the key unset.
            context.Set<IReadOnlyList<WelveLia.AI.Models.Graph.PigInsight>>("insight.results", results);
        }
        catch (Exception ex)
        {
            // Catches every exception type so the module still emits its signal and later modules
            // keep running.
            _logger.LogError(ex, "Непредвиденная ошибка в InsightModule.ProcessAsync");
        }

        // Reached on both the success and the error path, so downstream subscribers always receive
        // exactly one signal.
        return [Signal.Create("InsightsGenerated", context.Id)];
    }

    private async Task<List<WelveLia.AI.Models.Graph.PigInsight>> GenerateInsightsAsync(
        DiscoveryContext context,
        Guid pigMapId,
        CancellationToken cancellationToken)
    {
        try
        {
            var prompt = await BuildPromptAsync(context, pigMapId, cancellationToken);

            // Fixed role text sent beside the prompt; the response-format rules live in the prompt
            // itself, at its end.
            const string systemMessage = "Ты аналитик бизнес-процессов. " +
                                         "Сгенерируй insights на основе данных Discovery pipeline. " +
                                         "Отвечай на русском языке.";

            // Requests a JSON-object response format. No schema object is passed, so the expected
            // shape comes only from the instructions in the prompt.
            var schemaSpec = new Dictionary<string, object?>
            {
                ["response_format"] = new { type = "json_object" }
            };

            // The JSON is deserialised into InsightResponseWrapper, whose Insights array matches
            // the {"insights": [...]} shape requested in the prompt.
            var structured = await _llmService.CompleteStructured<InsightResponseWrapper>(
                prompt, systemMessage, schema: null, schemaSpec, cancellationToken);
            // Either the wrapper or its array can be null, and both cases fall into the
            // empty-result branch below.
            var response = structured?.Insights;

            // A null or empty array still leaves a visible trace: the degraded finding carries
            // this reason text.
            if (response is null || response.Length == 0)
            {
                _logger.LogWarning("LLM вернул пустой результат для insights");
                return await PersistDegradedInsight(
                    pigMapId, context.Id, "LLM не сгенерировал insights", cancellationToken);
            }

            // Имена сущностей из ответа LLM приводятся к каноническим именам узлов DFG.
            var nodeIndex = FindingKeys.BuildNodeIndex(context.Get<WelveLia.Mining.Models.DirectlyFollowsGraph>("mining.dfg"));

            // Built in the same order as the LLM response and handed to the upsert in one batch.
            var narrations = new List<FindingNarration>();
            foreach (var dto in response)
            {
                // Categories outside InsightCategory.All collapse to "ProcessHealth". Severity
                // must match one of the three exact strings; the constant pattern is ordinal and
                // case-sensitive, so "warning" or "High" both become "Info".
                var category = InsightCategory.All.Contains(dto.Category) ? dto.Category : "ProcessHealth";
                var severity = dto.Severity is "Info" or "Warning" or "Critical"
                    ? dto.Severity
                    : "Info";
                // The key is computed from the canonical DFG node name, not the raw LLM text. This
                // way findings about the same node line up with the keys the delegate passed to
                // UpsertAsync produces.
                var relatedEntity = FindingKeys.Canonicalize(dto.RelatedEntity, nodeIndex);
                // Only the title is capped, at 256 characters; the description is stored as
                // returned, and the recommendations are serialised into a single value.
                narrations.Add(new FindingNarration(
                    FindingKey: FindingKeys.Compute(category, relatedEntity),
                    Category: category,
                    Severity: severity,
                    Title: Truncate(dto.Title, 256),
                    Description: dto.Description,
                    Recommendations: InsightRecommendations.Serialize(dto.Recommendations),
                    RelatedEntityId: relatedEntity));
            }

            // The delegate applies the same Canonicalize-then-Compute chain used for the
            // narrations above, so keys from both routes agree; changing one without the other
            // would make them diverge.
            var upsert = await _findingLifecycle.UpsertAsync(
                pigMapId, context.Id, context.ProcessName, "Pipeline", narrations, cancellationToken,
                (category, related) => FindingKeys.Compute(category, FindingKeys.Canonicalize(related, nodeIndex)));

            // Added, updated and resolved counts come from the lifecycle service, not from the
            // size of the LLM response.
            _logger.LogInformation(
                "Insights для ProcessMap {MapId}: {Added} новых, {Updated} обновлено, {Resolved} разрешено",
                pigMapId, upsert.Added, upsert.Updated, upsert.Resolved);

            // Returns what the lifecycle service reports as findings, not the narrations built
            // above.
            return upsert.Findings.ToList();
        }
        catch (Exception ex)
        {
            // Covers prompt building, the LLM call and the upsert. The exception message becomes
            // the description of the degraded finding.
            _logger.LogWarning(ex, "Ошибка генерации insights — сохраняем degraded insight");
            try
            {
                // Persisting the fallback can fail in turn, for example when the database itself
                // is the problem, hence the nested try.
                return await PersistDegradedInsight(
                    pigMapId, context.Id, $"Ошибка анализа: {ex.Message}", cancellationToken);
            }
            catch (Exception persistEx)
            {
                // Last resort: the caller gets an empty list and the failure is visible only in
                // the log.
                _logger.LogError(persistEx, "Не удалось сохранить degraded insight — возвращаем пустой список");
                return [];
            }
        }
    }

    /// <summary>
    /// Собирает текстовый prompt для LLM из результатов предыдущих discovery-модулей:
    /// <c>conformance.modelQuality</c>, <c>anomaly.results</c>, <c>drift.report</c>,
    /// <c>mining.performanceAnalysis</c>, <c>rca.rootCauses</c>, результатов директив и
    /// метаданных шагов/вариантов ProcessMap из БД.
    /// </summary>
    internal async Task<string> BuildPromptAsync(
        DiscoveryContext context,
        Guid pigMapId,
        CancellationToken cancellationToken)
    {
        // Sections are appended in a fixed order, and each one only when its data exists, so a
        // sparse context yields a short prompt. The three database queries run on every call.
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("Данные Discovery pipeline для анализа:");
        builder.AppendLine();
        // Raw string literal: indentation up to the closing quotes is stripped, so the rules reach
        // the LLM flush left.
        builder.AppendLine("""
            Анализ опирается на вычисленные данные. Отделяй наблюдение, гипотезу и рекомендацию.
            Числа получай через инструменты метрик; сохраняй единицу, активность, период и линзу.
            По умолчанию используй область открытого графа. Изменяй период только по запросу пользователя.
            Детализация скрывает элементы на экране, но не исключает события из расчёта.
            DFG описывает непосредственное следование. Рёбра A→B и B→C не доказывают маршрут
            A→B→C в одном кейсе: проверь варианты или трассы. Не выводи обязательность,
            параллельность или причинность только из рёбер. Время между событиями включает
            неизвестное соотношение ожидания и работы; не называй его трудозатратами.
            Качество обнаруженной модели относится только к журналу указанного прогона.
            Fitness не является долей кейсов без нарушений регламента. Precision с усечённой
            выборкой не является оценкой всего журнала. Низкая precision модели не отменяет
            фактические частоты DFG. Неструктурированный участок означает, что алгоритм
            не восстановил порядок шагов, а не что реальный процесс не имеет порядка.
            Нарушение регламента требует сравнения с утверждённым эталоном.
            Если инструмент сообщает о неподдерживаемой области, не подменяй её общим журналом.
            Для существенной гипотезы используй ProveInsight; неизвестный результат не подтверждает её.
            """);

        // Качество обнаруженной модели.
        var modelQuality = context.Get<WelveLia.AI.Models.Discovery.DiscoveredModelQuality>("conformance.modelQuality");
        if (modelQuality is not null)
        {
            // Serialised with default JsonSerializer options, so the property names appear exactly
            // as declared on the type.
            builder.AppendLine("Диагностика обнаруженной модели: " + System.Text.Json.JsonSerializer.Serialize(modelQuality));
        }

        // 1. Аномалии
        if (context.Get<IReadOnlyList<WelveLia.AI.Models.Graph.PigAnomaly>>("anomaly.results") is { Count: > 0 } anomalies)
        {
            // Takes the first 20 in list order, not the most severe. For 35 anomalies the header
            // reads "20 из 35", so the LLM knows the list is a sample.
            var sample = anomalies.Count <= 20 ? anomalies : anomalies.Take(20).ToList();
            builder.AppendLine($"## Аномалии ({sample.Count} из {anomalies.Count}):");
            foreach (var anomaly in sample)
            {
                builder.AppendLine($"  - [{anomaly.Severity}] {anomaly.Type}: {anomaly.Description} (сущность: {anomaly.AffectedEntity})");
            }
            builder.AppendLine();
        }

        // Invariant culture keeps a dot as the decimal separator whatever the server locale; F2
        // turns a score of 0.456 into "0.46".
        if (context.Get<DriftReport>("drift.report") is { } driftReport)
        {
            builder.AppendLine("## Drift Report:");
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "  Structural: {0:F2}", driftReport.StructuralDriftScore));
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "  Frequency: {0:F2}", driftReport.FrequencyDriftScore));
            builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "  Performance: {0:F2}", driftReport.PerformanceDriftScore));
            if (driftReport.NewVariants.Count > 0)
            {
                builder.AppendLine($"  Новые варианты: {driftReport.NewVariants.Count}");
            }

            if (driftReport.RemovedVariants.Count > 0)
            {
                builder.AppendLine($"  Исчезнувшие варианты: {driftReport.RemovedVariants.Count}");
            }

            if (driftReport.DurationChanges.Count > 0)
            {
                builder.AppendLine("  Изменения длительности:");
                foreach (var change in driftReport.DurationChanges)
                {
                    // The percent format multiplies by 100 and has explicit sign sections: 0.125
                    // prints "+12.5%", -0.05 prints "-5.0%", and zero takes the first section,
                    // "+0.0%".
                    builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "    - {0}: {1:+0.0%;-0.0%}", change.StepName, change.RelativeChange));
                }
            }
            builder.AppendLine();
        }

        // 2. Производительность (из PerformanceAnalysis)
        if (context.Get<WelveLia.Mining.Models.PerformanceAnalysisResult>("mining.performanceAnalysis") is { } performance)
        {
            // The non-empty check keeps First() from throwing. Lead time is printed only inside
            // this block, so it is dropped when there are no activity statistics.
            if (performance.ActivityPerformances is { Count: > 0 })
            {
                builder.AppendLine("## Производительность:");
                // Ranks activities by average sojourn time alone and keeps only the single worst
                // one.
                var worstBottleneck = performance.ActivityPerformances
                    .OrderByDescending(perf => perf.AvgSojournTime)
                    .First();
                builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "  Bottleneck: {0} (avg sojourn {1:F0} мин)", worstBottleneck.Activity, worstBottleneck.AvgSojournTime.TotalMinutes));
                builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "  Lead time: median {0:F1} ч, P90 {1:F1} ч", performance.CaseDurations.Median.TotalHours, performance.CaseDurations.P90.TotalHours));

                // Compares only the first and last buckets, with intermediate values ignored: 12 →
                // 15 → 9 reports "падение (12 → 9)".
                if (performance.ThroughputSeries.Count >= 2)
                {
                    var oldest = performance.ThroughputSeries[0].CompletedCases;
                    var newest = performance.ThroughputSeries[^1].CompletedCases;
                    var trend = newest > oldest ? "рост" : newest < oldest ? "падение" : "стабильно";
                    builder.AppendLine($"  Throughput тренд: {trend} ({oldest} → {newest})");
                }
                builder.AppendLine();
            }
        }

        // 3. Корневые причины
        if (context.Get<IReadOnlyList<WelveLia.AI.Models.Discovery.RootCause>>("rca.rootCauses") is { Count: > 0 } rootCauses)
        {
            // Keeps the first 10 in list order; confidence is printed with two decimals in
            // invariant culture.
            var sample = rootCauses.Count <= 10 ? rootCauses : rootCauses.Take(10).ToList();
            builder.AppendLine($"## Корневые причины ({sample.Count} из {rootCauses.Count}):");
            foreach (var rca in sample)
            {
                builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "  - [{0}] {1} (confidence: {2:F2})", rca.Category, rca.Title, rca.Confidence));
                builder.AppendLine($"    {rca.Description}");
            }
            builder.AppendLine();
        }

        // 4. Результаты директив из БД (PigDirectiveExecution)
        var directiveExecutions = await _dbContext.PigDirectiveExecutions
            .Where(execution => execution.DiscoveryContextId == context.Id)
            .Include(execution => execution.Directive)
            .Take(20)
            .ToListAsync(cancellationToken);

        // The query has no ordering and stops at 20 rows, so which executions appear is up to the
        // database, and the header shows the fetched count, not the total.
        if (directiveExecutions.Count > 0)
        {
            builder.AppendLine($"## Результаты directives ({directiveExecutions.Count}):");
            foreach (var execution in directiveExecutions)
            {
                var status = execution.Triggered ? "СРАБОТАЛА" : "не сработала";
                // An execution whose directive was not loaded is still listed, under the name
                // "Unknown".
                var eventName = execution.Directive?.Name ?? "Unknown";
                builder.AppendLine($"  - \"{eventName}\": {status}. {execution.Reasoning}");
            }
            builder.AppendLine();
        }

        // 5. Шаги ProcessMap из БД
        var processSteps = await _dbContext.PigProcessSteps
            .Where(step => step.ProcessMapId == pigMapId)
            .Take(30)
            .ToListAsync(cancellationToken);

        // Capped at 30 with no ordering, so for larger maps the selected steps are not chosen by
        // importance.
        if (processSteps.Count > 0)
        {
            builder.AppendLine($"## Шаги процесса ({processSteps.Count}):");
            foreach (var step in processSteps)
            {
                builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "  - {0}: avg {1:F0} мин", step.Name, step.AvgDuration.TotalMinutes));
            }
            builder.AppendLine();
        }

        // 6. Варианты процесса из БД
        var variants = await _dbContext.PigProcessVariants
            .Where(variant => variant.ProcessMapId == pigMapId)
            .OrderByDescending(variant => variant.CaseCount)
            .Take(10)
            .ToListAsync(cancellationToken);

        // Sorted by case count before the cap, so these are the 10 most frequent variants;
        // golden-path variants are marked for the LLM.
        if (variants.Count > 0)
        {
            builder.AppendLine($"## Варианты процесса (топ {variants.Count}):");
            foreach (var variant in variants)
            {
                var marker = variant.IsGoldenPath ? " [golden path]" : "";
                builder.AppendLine($"  - {variant.StepSequence}: {variant.CaseCount} кейсов{marker}");
            }
            builder.AppendLine();
        }

        // Defines the response contract the parsing side relies on. The three severities listed
        // are the ones GenerateInsightsAsync accepts, and the demand for verbatim relatedEntity
        // names is what lets canonicalisation map them to DFG nodes.
        builder.AppendLine("""
            Ответь ТОЛЬКО валидным JSON объектом вида {"insights": [...]}.
            Каждый элемент массива insights содержит:
            - category: одно из "ProcessHealth", "AnomalyExplanation", "VariantInsight", "Recommendation"
            - severity: одно из "Info", "Warning", "Critical"
            - title: краткий заголовок (до 100 символов)
            - description: развёрнутое объяснение на русском
            - recommendations: массив конкретных рекомендаций (может быть пустым)
            - relatedEntity: субъект находки — ТОЧНОЕ имя связанной сущности (шага/активности)
              из данных выше, дословно как в данных, без перефразирования; null — только для
              процесс-уровневых находок (общая оценка здоровья процесса)

            Правила:
            - Всегда включай один ProcessHealth insight с общей оценкой здоровья процесса (relatedEntity = null)
            - Для каждой аномалии severity High или Critical — объясни причину и добавь рекомендации
            - Если drift score > 0.3 — отметь это как Warning или Critical
            - На один субъект (relatedEntity) в одной категории — НЕ БОЛЕЕ одной находки (не дублируй
              одно и то же узкое место разными формулировками)
            - relatedEntity бери дословно из данных — это идентификатор находки, а не место для творчества
            - Будь конкретным, ссылайся на данные
            - НЕ оборачивай ответ в markdown блоки (```json)
            """);

        return builder.ToString();
    }

    /// <summary>
    /// Сохраняет деградированный инсайт (категория <c>ProcessHealth</c>, Severity <c>Info</c>)
    /// как fallback, чтобы dashboard всегда мог показать результат попытки анализа.
    /// </summary>
    private async Task<List<WelveLia.AI.Models.Graph.PigInsight>> PersistDegradedInsight(
        Guid pigMapId,
        Guid discoveryContextId,
        string reason,
        CancellationToken cancellationToken)
    {
        // Uses a fixed key instead of one from FindingKeys.Compute, so every fallback shares one
        // identity. Only the reason text changes between failures; the remaining fields are left
        // null.
        var narration = new FindingNarration(
            "system:analysis-unavailable",
            "ProcessHealth",
            "Info",
            "Автоматический анализ недоступен",
            reason,
            null,
            null,
            null,
            null);
        // No process name and no key-recomputation delegate are passed here, unlike the normal
        // upsert.
        var upsert = await _findingLifecycle.UpsertAsync(
            pigMapId, discoveryContextId, null, "Pipeline", [narration], cancellationToken);
        return upsert.Findings.ToList();
    }

    /// <summary>
    /// Computes the key from the values exactly as given, without DFG canonicalisation, so callers
    /// must pass already canonical names to match stored keys.
    /// </summary>
    internal static string ComputeFindingKey(string category, string relatedEntity)
        => FindingKeys.Compute(category, relatedEntity);

    /// <summary>
    /// Reads Length directly, so value must be non-null. Cuts at UTF-16 code units: a 300-character
    /// title keeps its first 256.
    /// </summary>
    private static string Truncate(string value, int maxLength) =>
        value.Length <= maxLength ? value : value[..maxLength];
}
