/*
 * Exposes five AI-callable tools that let a model read event attributes, propose object types,
 * keep per-business-process object type definitions and link objects of one type across two source
 * systems. SuggestObjectTypes gathers attribute names from caller-supplied JSON or from up to
 * SampleEventLimit stored events, then turns them into text proposals using suffix heuristics.
 * Save, List and Delete read and write ObjectTypeDefinitions through the EF context, keyed by
 * business process, source system and type name. MatchObjectsAcrossSources loads object IDs per
 * source from the aggregate reader, matches them exactly, after normalization or by embeddings,
 * writes canonical_match relations for confident pairs and returns JSON blocks. Every tool scopes
 * its work to CurrentBusinessProcessId, and the three writing tools first pass the authorizer
 * check.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.EntityResolution;
using WelveLia.AI.Services.Graph;
using WelveLia.Application.DTOs.Intelligence;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

namespace WelveLia.AI.Services.Intelligence.Tools;

/// <summary>
/// One instance carries the request scope: every query and write filters on
/// CurrentBusinessProcessId and stamps CurrentOwnerUserId, so both must be assigned before any tool
/// delegate from AsAITools is invoked. The configuration tools answer in plain text, while the
/// matching tool always answers with a JSON array of blocks, including on errors.
/// </summary>
public sealed class OcdmConfigurationTool
{
    /// <summary>
    /// Holds ObjectTypeDefinitions; Save, List and Delete read and write it directly, and each
    /// write is committed by its own SaveChangesAsync.
    /// </summary>
    private readonly AiDbContext _dbContext;
    /// <summary>
    /// Used in two places: to sample stored events for SuggestObjectTypes and to insert
    /// canonical_match relations in MatchObjectsAcrossSources.
    /// </summary>
    private readonly IOcelEventStore _ocelStore;
    /// <summary>
    /// Supplies the per-source object IDs that become match candidates; the counting and filtering
    /// happen on its side, not in this class.
    /// </summary>
    private readonly Ocpm.IOcpmAggregateReader _aggregateReader;
    /// <summary>
    /// Reached only when the Embedding strategy is chosen; Exact and Normalized go to the static
    /// ExactObjectInstanceMatcher instead.
    /// </summary>
    private readonly EmbeddingEntityResolutionService _embeddingResolver;
    /// <summary>
    /// Checked at the start of Save, Delete and Match; Suggest and List run without it.
    /// </summary>
    private readonly IAiActionAuthorizer _authorizer;
    private readonly ILogger<OcdmConfigurationTool> _logger;

    /// <summary>
    /// Лимит распознавания названия-в-атрибутах для SuggestObjectTypes.
    /// </summary>
    private const int SampleEventLimit = 2000;

    /// <summary>
    /// Верхняя граница объектов одного типа для MatchObjectsAcrossSources.
    /// Сопоставитель на каждую пару source-систем строит NxM-матрицу: без
    /// предела 100k x 100k — на порядки больше памяти/времени. Берём разумный
    /// топ по идентификатору; объекты сверх лимита логируются как усечение.
    /// </summary>
    private const int MaxInstanceCandidates = 10000;

    public OcdmConfigurationTool(
        AiDbContext dbContext,
        IOcelEventStore ocelStore,
        Ocpm.IOcpmAggregateReader aggregateReader,
        EmbeddingEntityResolutionService embeddingResolver,
        IAiActionAuthorizer authorizer,
        ILogger<OcdmConfigurationTool> logger)
    {
        _dbContext = dbContext;
        _ocelStore = ocelStore;
        _aggregateReader = aggregateReader;
        _embeddingResolver = embeddingResolver;
        _authorizer = authorizer;
        _logger = logger;
    }

    /// <summary>
    /// Идентификатор текущего бизнес-процесса для привязки определений OCDM-конфигурации. Устанавливается контроллером.
    /// </summary>
    public Guid CurrentBusinessProcessId { get; set; }

    /// <summary>
    /// Identite de l'utilisateur pour authorization + audit tracking.
    /// </summary>
    public Guid CurrentOwnerUserId { get; set; } = SystemActorIds.AiSystem;

    /// <summary>
    /// Создаёт набор AI-инструментов для управления OCDM-конфигурацией.
    /// </summary>
    public IEnumerable<AITool> AsAITools()
    {
        // The iterator builds fresh wrappers on each enumeration, and every delegate is bound to
        // this instance, so the Current* properties are read when the model calls a tool, not when
        // the list is built. AIFunctionFactory turns the Description attributes into the schema
        // the model sees, and the CancellationToken parameters come from the invocation rather
        // than from the model.
        yield return AIFunctionFactory.Create(SuggestObjectTypes);

        yield return AIFunctionFactory.Create(SaveObjectTypeDefinition);

        yield return AIFunctionFactory.Create(ListObjectTypeDefinitions);

        yield return AIFunctionFactory.Create(DeleteObjectTypeDefinition);

        yield return AIFunctionFactory.Create(MatchObjectsAcrossSources);
    }

    /// <summary>
    /// Анализирует атрибуты переданных событий и предлагает типы объектов на
    /// основе эвристик по имени. Возвращает структурированные предложения:
    /// имя типа, категория, ID-атрибут, атрибут состояния (если найден).
    /// Применима для onboarding: пользователь не должен угадывать верхнеуровневые типы.
    /// </summary>
    [Description("Analyze event attributes and suggest ObjectTypeDefinitions for OCDM configuration. Two modes: (1) pass sampleEventsJson — explicit JSON array of sample events (use before ingestion, e.g. from a file preview); (2) pass sourceSystem — the tool auto-samples already-ingested events of that source from this BusinessProcess (preferred for multi-source federation). If both are omitted, samples across all sources of the BP. Returns heuristic suggestions based on attribute naming patterns (*_id, *_status, *_type).")]
    public async Task<string> SuggestObjectTypes(
        [Description("Optional explicit JSON array of sample events with attributes, e.g. [{\"order_id\": 1, \"customer_id\": 42, \"status\": \"open\"}]. Use before ingestion when there are no OCEL events yet.")]
        string? sampleEventsJson = null,
        [Description("Optional source system tag (e.g. 'SAP') — auto-sample already-ingested events of this source. Null = sample across all sources of the BP. Ignored if sampleEventsJson is set.")]
        string? sourceSystem = null,
        CancellationToken cancellationToken = default)
    {
        // Explicit JSON wins whenever it holds non-blank text; sourceSystem is then ignored and no
        // stored events are read.
        if (!string.IsNullOrWhiteSpace(sampleEventsJson))
        {
            _logger.LogInformation(
                "SuggestObjectTypes (explicit JSON) для проекта {ProjectId}, длина JSON={JsonLength}",
                CurrentBusinessProcessId,
                sampleEventsJson.Length);

            // Declared outside the try so it is assigned only on the success path; every failure
            // inside returns before the set is used.
            HashSet<string> namesFromJson;
            try
            {
                // JsonDocument rents pooled buffers, so the using releases them once the property
                // names have been copied into the set.
                using var document = JsonDocument.Parse(sampleEventsJson);
                var root = document.RootElement;
                // A top-level object, a scalar or an empty array is rejected here with a text
                // message rather than an exception; for example, {"order_id":1} without
                // surrounding brackets fails.
                if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
                {
                    return "Ожидается непустой JSON-массив объектов событий.";
                }

                namesFromJson = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var evt in root.EnumerateArray())
                {
                    // Elements that are not objects, such as numbers or nested arrays, are
                    // skipped; if every element is skipped, the empty set reaches
                    // BuildSuggestionsResult and yields its could-not-extract message.
                    if (evt.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // Only top-level property names are collected; values and nested objects are
                    // never inspected. The set ignores case, so order_id and ORDER_ID count once.
                    foreach (var property in evt.EnumerateObject())
                    {
                        namesFromJson.Add(property.Name);
                    }
                }
            }
            catch (JsonException ex)
            {
                // Only malformed JSON is caught, and the parser message is handed back to the
                // model as the tool result.
                return $"Невалидный JSON: {ex.Message}";
            }

            return BuildSuggestionsResult(namesFromJson);
        }

        // Fallback: auto-sample already-ingested OCEL events from this BP (optional filter by sourceSystem).
        string[]? sourceSystemFilter = string.IsNullOrWhiteSpace(sourceSystem)
            ? null
            : new[] { sourceSystem };
        _logger.LogInformation(
            "SuggestObjectTypes (OCEL sample) для проекта {ProjectId}, source={Source}",
            CurrentBusinessProcessId,
            sourceSystem ?? "<all>");

        // Reads at most SampleEventLimit events for the current business process. A blank
        // sourceSystem is passed as a null filter rather than as a one-element array holding a
        // blank tag.
        var sampledEvents = await _ocelStore.GetAllEventsAsync(
            CurrentBusinessProcessId,
            SampleEventLimit,
            sourceSystemFilter,
            cancellationToken);

        // The message depends on whether a source was named: it points the model either to running
        // Discovery or to checking the tag.
        if (sampledEvents.Count == 0)
        {
            return string.IsNullOrWhiteSpace(sourceSystem)
                ? "В этом бизнес-процессе ещё нет загруженных событий. Запустите Discovery или передайте sampleEventsJson явно."
                : $"Для источника '{sourceSystem}' нет загруженных событий. Проверьте SourceSystemTag (см. ListObjectTypeDefinitions) или передайте sampleEventsJson явно.";
        }

        var sampledNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var evt in sampledEvents)
        {
            // Only Metadata keys serve as attribute names, so the sampled mode and the explicit
            // mode feed the same heuristics with a plain name set.
            foreach (var key in evt.Metadata.Keys)
            {
                sampledNames.Add(key);
            }
        }

        return BuildSuggestionsResult(sampledNames);
    }

    private static string BuildSuggestionsResult(HashSet<string> attributeNames)
    {
        // Reached on the explicit-JSON path when every element was a non-object or had no
        // properties.
        if (attributeNames.Count == 0)
        {
            return "Не удалось извлечь атрибуты из событий.";
        }

        // Эвристики: ищем атрибуты, похожие на ID, состояния и типы.
        var suggestions = new List<(string typeName, ObjectTypeCategory category, string evidence, string? idAttribute)>();

        // 1. Атрибуты, оканчивающиеся на `_id`, становятся кандидатами типов.
        foreach (var name in attributeNames)
        {
            // The suffix test ignores case, but the slice below is taken from the original name,
            // so Order_ID yields the base Order with its casing kept.
            var lower = name.ToLowerInvariant();
            if (!lower.EndsWith("_id", StringComparison.Ordinal))
            {
                continue;
            }

            // Drops the last three characters, the _id suffix: customer_id gives customer, which
            // becomes type Customer with category Participant.
            var baseName = name[..^3];
            // A bare _id attribute leaves an empty base and is skipped. __id leaves _ and passes,
            // and FormatTypeName then returns _ unchanged.
            if (string.IsNullOrWhiteSpace(baseName))
            {
                continue;
            }

            var category = InferCategory(baseName);
            // Each suggestion carries its evidence text and the original attribute name. Two names
            // that format to the same type each produce an entry; for example, order_id and
            // order__id both give Order.
            suggestions.Add((FormatTypeName(baseName), category, $"атрибут '{name}' содержит идентификатор", name));
        }

        // 2. Атрибуты состояния. Строим словарь baseName → stateAttr.
        var stateByBase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in attributeNames)
        {
            var lower = name.ToLowerInvariant();
            if (lower.EndsWith("_status", StringComparison.Ordinal))
            {
                // Removes _status, seven characters: order_status maps the key Order to
                // order_status, and the indexer replaces any entry already stored for that key.
                var baseName = name[..^7];
                if (!string.IsNullOrWhiteSpace(baseName))
                {
                    stateByBase[FormatTypeName(baseName)] = name;
                }
            }
            else if (lower.EndsWith("_type", StringComparison.Ordinal))
            {
                // Атрибут _type для маркеровки состояния; важно как альтернативный путь,
                // если базовая сущность уже найдена по _id.
                var baseName = name[..^5];
                if (!string.IsNullOrWhiteSpace(baseName))
                {
                    // TryAdd never overwrites, so a _status attribute for the same base wins over
                    // a _type one whichever the set yields first. With order_type alone, Order
                    // gets order_type as its state attribute.
                    stateByBase.TryAdd(FormatTypeName(baseName), name);
                }
            }
        }

        // State and type attributes alone produce no suggestion, because only _id names create
        // entries. The full attribute list is echoed back so the model can define types by hand.
        if (suggestions.Count == 0)
        {
            return $"Не удалось определить типы объектов по эвристикам. Найденные атрибуты: {string.Join(", ", attributeNames)}. Попробуйте указать типы вручную через SaveObjectTypeDefinition.";
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Предложения по типам объектов (найдено {suggestions.Count}):");
        sb.AppendLine();

        foreach (var (typeName, category, evidence, idAttribute) in suggestions)
        {
            // The lookup uses the formatted type name, so customer_id pairs with customer_status,
            // while a _status attribute with no matching _id is never shown.
            var stateAttribute = stateByBase.TryGetValue(typeName, out var state) ? state : null;
            sb.AppendLine($"- **{typeName}** (категория: {category})");
            sb.AppendLine($"  Причина: {evidence}");
            sb.AppendLine($"  ID-атрибут: {idAttribute}");
            if (stateAttribute is not null)
            {
                sb.AppendLine($"  Атрибут состояния: {stateAttribute}");
            }

            sb.AppendLine();
        }

        sb.AppendLine("Используйте SaveObjectTypeDefinition для сохранения выбранных типов.");
        return sb.ToString();
    }

    /// <summary>
    /// Сохраняет определение типа объекта в OCDM-конфигурацию текущего проекта.
    /// Если определение с таким именем уже существует — обновляет его.
    /// </summary>
    [Description("Save an ObjectTypeDefinition to the OCDM configuration (upsert by (BP, SourceSystem, TypeName)). P3: composite key — same TypeName across different source systems (e.g. Customer/SAP + Customer/Salesforce) is now valid and represents distinct OCPM-types for multi-source federation. If a definition with the same (TypeName, SourceSystem) tuple already exists for this BP, it is updated.")]
    public async Task<string> SaveObjectTypeDefinition(
        [Description("Name of the object type, e.g. 'Order', 'Customer', 'Invoice'")] string typeName,
        [Description("Category: Outcome, Participant, Artifact, Process, or Organizational")] string category,
        [Description("Source system identifier (REQUIRED), e.g. '1C', 'Jira', 'SAP', 'Salesforce'. P3: required — даже для single-source случая нужен явный тег. Дефолтное значение из P1 RFC D2 — имя файла без расширения.")] string sourceSystem,
        [Description("JSON describing how to extract object ID from events, e.g. {\"attribute\": \"order_id\"}")] string idExtractionJson,
        [Description("Optional: event attribute name containing object state (e.g. 'order_status')")] string? stateAttribute = null,
        CancellationToken cancellationToken = default)
    {
        // Authorization runs before any validation or logging, and its message, when present, is
        // returned verbatim as the tool result.
        var authError = await _authorizer.CheckAsync(AiProtectedAction.ManageOcpmConfiguration, cancellationToken);
        if (authError is not null) return authError;

        // The upsert key includes SourceSystem, so a blank tag is refused rather than stored as a
        // source of its own.
        if (string.IsNullOrWhiteSpace(sourceSystem))
        {
            return "sourceSystem обязателен (P3). Передайте имя системы-источника, например 'SAP' или 'Salesforce'.";
        }

        _logger.LogInformation(
            "SaveObjectTypeDefinition вызван: projectId={ProjectId}, typeName={TypeName}, sourceSystem={SourceSystem}, category={Category}",
            CurrentBusinessProcessId,
            typeName,
            sourceSystem,
            category);

        // Category names match without regard to case, so participant parses to Participant; as
        // with any Enum.TryParse call, numeric text is accepted too.
        if (!Enum.TryParse<ObjectTypeCategory>(category, ignoreCase: true, out var parsedCategory))
        {
            var allowed = string.Join(", ", Enum.GetNames<ObjectTypeCategory>());
            return $"Невалидная категория '{category}'. Допустимые значения: {allowed}";
        }

        WelveLia.AI.Models.Ocel.ObjectTypeDefinition? existing;
        // Looks up the row for the (business process, source system, type name) triple; the same
        // TypeName under another source is a different definition and is left alone.
        existing = await _dbContext.ObjectTypeDefinitions
            .FirstOrDefaultAsync(
                definition => definition.BusinessProcessId == CurrentBusinessProcessId
                              && definition.SourceSystem == sourceSystem
                              && definition.TypeName == typeName,
                cancellationToken);

        // Update path: Category, IdExtractionJson and StateAttribute are overwritten, so passing a
        // null stateAttribute clears a stored one, while TypeName, SourceSystem, OwnerUserId and
        // CreatedAt keep their values.
        if (existing is not null)
        {
            existing.Category = parsedCategory;
            existing.IdExtractionJson = idExtractionJson;
            existing.StateAttribute = stateAttribute;
            existing.UpdatedAt = DateTime.UtcNow;
            // Here the caller is recorded only as UpdatedByUserId; OwnerUserId stays with the user
            // who created the row.
            existing.UpdatedByUserId = CurrentOwnerUserId;
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "ObjectTypeDefinition обновлён: id={Id}, typeName={TypeName}, sourceSystem={SourceSystem}",
                existing.Id,
                typeName,
                sourceSystem);

            return $"Тип объекта «{typeName}/{sourceSystem}» обновлён (категория: {parsedCategory}).";
        }

        // Create path: the current user becomes OwnerUserId, UpdatedByUserId is left unset, and
        // idExtractionJson is stored as the given text without being parsed.
        var definition = new ObjectTypeDefinition
        {
            Id = Guid.NewGuid(),
            BusinessProcessId = CurrentBusinessProcessId,
            OwnerUserId = CurrentOwnerUserId,
            TypeName = typeName,
            Category = parsedCategory,
            SourceSystem = sourceSystem,
            IdExtractionJson = idExtractionJson,
            StateAttribute = stateAttribute,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        };

        _dbContext.ObjectTypeDefinitions.Add(definition);
        // Add only starts tracking the entity; nothing reaches the database until this call.
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "ObjectTypeDefinition создан: id={Id}, typeName={TypeName}, sourceSystem={SourceSystem}",
            definition.Id,
            typeName,
            sourceSystem);

        return $"Тип объекта «{typeName}/{sourceSystem}» создан (категория: {parsedCategory}).";
    }

    /// <summary>
    /// Выводит список всех типов объектов OCDM-конфигурации текущего проекта.
    /// Вывод группированный — если есть несколько SourceSystem,
    /// это сигнал для multi-source OCPM federation (Customer/SAP + Customer/Salesforce).
    /// </summary>
    [Description("List all ObjectTypeDefinitions for the current project's OCDM configuration, grouped by SourceSystem. P3: вывод группированный — если есть несколько SourceSystem, это сигнал для multi-source OCPM federation (Customer/SAP + Customer/Salesforce).")]
    public async Task<string> ListObjectTypeDefinitions(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("ListObjectTypeDefinitions вызван для проекта {ProjectId}", CurrentBusinessProcessId);

        // The query sorts by SourceSystem and then TypeName; GroupBy below keeps that element
        // order, so types come out alphabetised within each source.
        var definitions = await _dbContext.ObjectTypeDefinitions
            .Where(definition => definition.BusinessProcessId == CurrentBusinessProcessId)
            .OrderBy(definition => definition.SourceSystem)
            .ThenBy(definition => definition.TypeName)
            .ToListAsync(cancellationToken);

        if (definitions.Count == 0)
        {
            return "OCDM-конфигурация пуста. Используйте SuggestObjectTypes или SaveObjectTypeDefinition для добавления типов объектов.";
        }

        // The groups are sorted again in memory by key, using the default string comparer rather
        // than the database collation.
        var grouped = definitions
            .GroupBy(definition => definition.SourceSystem)
            .OrderBy(group => group.Key)
            .ToList();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"OCDM-конфигурация проекта ({definitions.Count} типов в {grouped.Count} источниках):");
        sb.AppendLine();

        foreach (var group in grouped)
        {
            sb.AppendLine($"### Источник: **{group.Key}**");
            foreach (var definition in group)
            {
                sb.AppendLine($"- **{definition.TypeName}** (категория: {definition.Category})");
                sb.AppendLine($"  ID extraction: {definition.IdExtractionJson}");
                if (definition.StateAttribute is not null)
                {
                    sb.AppendLine($"  Атрибут состояния: {definition.StateAttribute}");
                }
            }

            sb.AppendLine();
        }

        // The federation hint appears only when at least two distinct source tags exist for this
        // business process.
        if (grouped.Count > 1)
        {
            sb.AppendLine("**Multi-source detected** — это OCPM federation сценарий. Используйте OcpmTools.GetOcDfg(sourceSystem) для perspective по одному источнику или union для cross-system анализа.");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Удаляет тип объекта из OCDM-конфигурации проекта.
    /// Укажи sourceSystem чтобы удалить конкретный source-specific тип.
    /// Если параметр опущен И в BP несколько определений с этим TypeName из разных
    /// SourceSystem — вернётся ошибка с просьбой уточнить.
    /// </summary>
    [Description("Delete an ObjectTypeDefinition from the current project's OCDM configuration. P3: укажи sourceSystem чтобы удалить конкретный source-specific тип. Если параметр опущен И в BP несколько определений с этим TypeName из разных SourceSystem — вернётся ошибка с просьбой уточнить.")]
    public async Task<string> DeleteObjectTypeDefinition(
        [Description("Name of the object type to delete, e.g. 'Order'")] string typeName,
        [Description("Optional: source system filter (e.g. 'SAP'). Required if multiple definitions exist with this TypeName across different sources in this BP.")] string? sourceSystem = null,
        CancellationToken cancellationToken = default)
    {
        // The same authorization gate as Save, applied before any lookup.
        var authError = await _authorizer.CheckAsync(AiProtectedAction.ManageOcpmConfiguration, cancellationToken);
        if (authError is not null) return authError;

        _logger.LogInformation(
            "DeleteObjectTypeDefinition вызван: projectId={ProjectId}, typeName={TypeName}, sourceSystem={SourceSystem}",
            CurrentBusinessProcessId,
            typeName,
            sourceSystem);

        // Если sourceSystem не задан — продолжаем только если запись ровно одна.
        if (sourceSystem is null)
        {
            // Only a null sourceSystem triggers this lookup, and an empty string is taken
            // literally as a tag. Only the SourceSystem column is fetched, which is enough to tell
            // apart not found, ambiguous and unique.
            var matches = await _dbContext.ObjectTypeDefinitions
                .Where(definition => definition.BusinessProcessId == CurrentBusinessProcessId
                                     && definition.TypeName == typeName)
                .Select(definition => definition.SourceSystem)
                .ToListAsync(cancellationToken);

            if (matches.Count == 0)
            {
                return $"Тип объекта «{typeName}» не найден в OCDM-конфигурации проекта.";
            }

            // For example, Customer stored for SAP and for Salesforce returns a message naming 2
            // sources ('SAP', 'Salesforce') and deletes nothing.
            if (matches.Count > 1)
            {
                var qualified = string.Join(", ", matches.Select(source => $"'{source}'"));
                return $"Тип «{typeName}» определён в {matches.Count} источниках ({qualified}). " +
                       "Уточните параметр sourceSystem чтобы удалить конкретный.";
            }

            // With exactly one match its tag is adopted, so the query below and the result
            // messages name the resolved source.
            sourceSystem = matches[0];
        }

        // The row is loaded as a tracked entity because Remove needs one; the null check below
        // also covers an explicit sourceSystem that matches no row.
        var definition = await _dbContext.ObjectTypeDefinitions
            .FirstOrDefaultAsync(
                definition => definition.BusinessProcessId == CurrentBusinessProcessId
                              && definition.SourceSystem == sourceSystem
                              && definition.TypeName == typeName,
                cancellationToken);

        if (definition is null)
        {
            return $"Тип объекта «{typeName}/{sourceSystem}» не найден в OCDM-конфигурации проекта.";
        }

        _dbContext.ObjectTypeDefinitions.Remove(definition);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "ObjectTypeDefinition удалён: id={Id}, typeName={TypeName}, sourceSystem={SourceSystem}",
            definition.Id,
            typeName,
            sourceSystem);

        return $"Тип объекта «{typeName}/{sourceSystem}» удалён из OCDM-конфигурации.";
    }

    /// <summary>
    /// Грубая эвристика категории по шаблонам имён.
    /// Customer/User/Agent → Participant; Department/Team/Org → Organizational;
    /// Result/Outcome/Decision → Outcome; Request/Workflow → Process; остальное → Artifact.
    /// </summary>
    private static ObjectTypeCategory InferCategory(string baseName)
    {
        // Each check is a substring test on the lowercased name, and the groups run in a fixed
        // order, so the first match wins: user_group contains user and becomes Participant, while
        // order falls through every list to Artifact.
        var lower = baseName.ToLowerInvariant();

        if (lower.Contains("customer", StringComparison.Ordinal)
            || lower.Contains("user", StringComparison.Ordinal)
            || lower.Contains("employee", StringComparison.Ordinal)
            || lower.Contains("manager", StringComparison.Ordinal)
            || lower.Contains("agent", StringComparison.Ordinal)
            || lower.Contains("person", StringComparison.Ordinal))
        {
            return ObjectTypeCategory.Participant;
        }

        // Short fragments also match inside longer words: organization contains org and community
        // contains unit, so both land in Organizational.
        if (lower.Contains("department", StringComparison.Ordinal)
            || lower.Contains("team", StringComparison.Ordinal)
            || lower.Contains("org", StringComparison.Ordinal)
            || lower.Contains("division", StringComparison.Ordinal)
            || lower.Contains("unit", StringComparison.Ordinal)
            || lower.Contains("group", StringComparison.Ordinal))
        {
            return ObjectTypeCategory.Organizational;
        }

        if (lower.Contains("result", StringComparison.Ordinal)
            || lower.Contains("outcome", StringComparison.Ordinal)
            || lower.Contains("decision", StringComparison.Ordinal)
            || lower.Contains("resolution", StringComparison.Ordinal))
        {
            return ObjectTypeCategory.Outcome;
        }

        // case matches inside longer words as well, so a name such as showcase is placed in
        // Process.
        if (lower.Contains("process", StringComparison.Ordinal)
            || lower.Contains("workflow", StringComparison.Ordinal)
            || lower.Contains("case", StringComparison.Ordinal)
            || lower.Contains("request", StringComparison.Ordinal)
            || lower.Contains("ticket", StringComparison.Ordinal))
        {
            return ObjectTypeCategory.Process;
        }

        return ObjectTypeCategory.Artifact;
    }

    /// <summary>
    /// Приводит имя атрибута к типу в PascalCase: "order_id" → "Order", "customer" → "Customer".
    /// </summary>
    private static string FormatTypeName(string baseName)
    {
        // Splitting on underscores with empty entries removed turns purchase__order into two
        // pieces. Each piece gets an upper-case first letter and keeps the rest as written, so
        // purchase_ORDER becomes PurchaseORDER.
        var pieces = baseName.Split('_', StringSplitOptions.RemoveEmptyEntries);
        var builder = new System.Text.StringBuilder();
        foreach (var piece in pieces)
        {
            if (piece.Length == 0)
            {
                continue;
            }

            builder.Append(char.ToUpperInvariant(piece[0]));
            if (piece.Length > 1)
            {
                builder.Append(piece[1..]);
            }
        }

        // When the name holds only underscores nothing is appended, and the original text is
        // returned instead of an empty type name.
        return builder.Length > 0 ? builder.ToString() : baseName;
    }

    /// <summary>
    /// Cross-system entity resolution для OCEL-типов объектов, появившихся из
    /// нескольких source-систем.
    ///
    /// Типичный сценарий: `Customer` встречается в SAP-extract и в Salesforce-extract
    /// как разные типы (или как разные идентификаторы одного типа). Tool загружает
    /// все instances обоих source-систем, прогоняет `EmbeddingEntityResolutionService`
    /// + `ResolutionStrategy`, и для matches выше threshold'а записывает
    /// canonical_match relation в `ocel.object_relation`.
    ///
    /// Возвращает Insight + Table блоки с summary: matched count, low-confidence
    /// pairs для ручного review.
    /// </summary>
    [Description("Cross-system entity resolution для одного OCEL-типа объектов из двух разных source-систем. Стратегии: 'Exact' (strict string match), 'Normalized' (lower+trim, для email/phone), 'Embedding' (cosine similarity по DisplayText, для нечётких имён). WRITE — авто-пишет canonical_match relations для матчей >= threshold. Возвращает summary с counts + ниже-порог пары для ручного review.")]
    public async Task<string> MatchObjectsAcrossSources(
        [Description("Object type name (same в обоих source — e.g. 'Customer')")] string canonicalType,
        [Description("Source system A (e.g. 'SAP')")] string sourceA,
        [Description("Source system B (e.g. 'Salesforce')")] string sourceB,
        [Description("Strategy: 'Exact' | 'Normalized' | 'Embedding'. По умолчанию 'Normalized'.")] string strategy = "Normalized",
        [Description("Confidence threshold для авто-write (0.0..1.0). Дефолт 0.7.")] double threshold = 0.7,
        CancellationToken cancellationToken = default)
    {
        // Unlike in the configuration tools, every early exit here is wrapped by AnomalyBlock, so
        // the caller receives a JSON array of blocks in every case.
        var authError = await _authorizer.CheckAsync(AiProtectedAction.ManageOcpmConfiguration, cancellationToken);
        if (authError is not null) return AnomalyBlock("Нет прав", authError);

        if (string.IsNullOrWhiteSpace(canonicalType))
            return AnomalyBlock("canonicalType обязателен", "Передайте имя OCEL-типа объектов.");
        if (string.IsNullOrWhiteSpace(sourceA) || string.IsNullOrWhiteSpace(sourceB))
            return AnomalyBlock("Source обязательны", "Оба sourceA и sourceB должны быть непустыми.");
        // The comparison ignores case, so SAP and sap are refused as the same system.
        if (string.Equals(sourceA, sourceB, StringComparison.OrdinalIgnoreCase))
            return AnomalyBlock("Одинаковые source", "sourceA и sourceB должны отличаться — нет смысла матчить систему с собой.");

        // The accepted names come from ResolutionStrategy; Embedding goes to the resolver and
        // every other parsed value to the exact matcher.
        if (!Enum.TryParse<ResolutionStrategy>(strategy, ignoreCase: true, out var parsedStrategy))
        {
            var validModes = string.Join(", ", Enum.GetNames<ResolutionStrategy>());
            return AnomalyBlock("Невалидная strategy",
                $"Получено '{strategy}'. Допустимо: {validModes}");
        }

        // The two sides are loaded one after the other, each capped at MaxInstanceCandidates and
        // each reporting whether its source was cut off.
        var (sideA, truncatedA) = await LoadInstanceCandidatesAsync(canonicalType, sourceA, cancellationToken);
        var (sideB, truncatedB) = await LoadInstanceCandidatesAsync(canonicalType, sourceB, cancellationToken);

        // Truncation is reported twice: as a warning in the log here, and as an extra insight
        // block appended after the result blocks.
        if (truncatedA || truncatedB)
        {
            _logger.LogWarning(
                "MatchInstances: кандидаты типа {Type} усечены до {Limit} (A={TruncatedA}, B={TruncatedB})",
                canonicalType,
                MaxInstanceCandidates,
                truncatedA,
                truncatedB);
        }

        // Matching needs objects on both sides; an empty side returns the counts for both so the
        // model can see which source lacks data.
        if (sideA.Count == 0 || sideB.Count == 0)
        {
            return AnomalyBlock("Недостаточно данных",
                $"sideA ({sourceA}): {sideA.Count} объектов; sideB ({sourceB}): {sideB.Count}. " +
                "Запустите Discovery для обоих источников перед матчингом.");
        }

        IReadOnlyList<ObjectInstanceMatch> matches;
        if (parsedStrategy == ResolutionStrategy.Embedding)
        {
            // The threshold is passed to the resolver, together with the business process id, and
            // is also used for the split below.
            matches = await _embeddingResolver.ResolveObjectInstancesAsync(
                sideA, sideB, threshold,
                businessProcessId: CurrentBusinessProcessId, cancellationToken);
        }
        else
        {
            // Exact / Normalized — детерминированный NxM без embeddings/LLM.
            matches = ExactObjectInstanceMatcher.Match(sideA, sideB, parsedStrategy);
        }

        // The split is on greater-or-equal: with a threshold of 0.7, a pair at 0.70 is written as
        // a relation and one at 0.69 goes to the review list.
        var aboveThreshold = matches.Where(match => match.Confidence >= threshold).ToList();
        var belowThreshold = matches.Where(match => match.Confidence < threshold).ToList();

        // Nothing is written when no pair reaches the threshold, and the summary log line is
        // skipped along with it.
        if (aboveThreshold.Count > 0)
        {
            // One timestamp is taken for the whole batch, so every relation from this call shares
            // ValidFrom and is open-ended with ValidTo null.
            var nowUtc = DateTime.UtcNow;
            // Each relation links the A-side object to the B-side object, records both types and
            // is tagged canonical_match.
            var relations = aboveThreshold.Select(match => new OcelObjectRelation(
                CurrentBusinessProcessId,
                match.IdA,
                match.IdB,
                match.TypeA,
                match.TypeB,
                RelationType: "canonical_match",
                ValidFrom: nowUtc,
                ValidTo: null)).ToList();

            // Relations are written before the response blocks are built, so the summary's claim
            // that they were recorded follows a completed insert.
            await _ocelStore.InsertObjectRelationsAsync(relations, cancellationToken);

            _logger.LogInformation(
                "MatchObjectsAcrossSources: {Matched}/{Total} canonical_match для {Type} ({SourceA}↔{SourceB}), strategy={Strategy}",
                aboveThreshold.Count,
                matches.Count,
                canonicalType,
                sourceA,
                sourceB,
                parsedStrategy);
        }

        // The side counts passed here are the loaded candidate counts, after any truncation.
        var blocks = BuildMatchBlocks(
            canonicalType,
            sourceA,
            sourceB,
            parsedStrategy,
            threshold,
            sideA.Count,
            sideB.Count,
            aboveThreshold,
            belowThreshold);

        if (truncatedA || truncatedB)
        {
            var truncatedSources = new List<string>(2);
            if (truncatedA) truncatedSources.Add(sourceA);
            if (truncatedB) truncatedSources.Add(sourceB);

            // Appended last, after the summary and the optional review table.
            blocks.Add(new InsightBlock
            {
                Severity = "anomaly",
                Title = "Кандидаты усечены",
                Description = $"Объектов типа «{canonicalType}» больше {MaxInstanceCandidates:N0} " +
                              $"({string.Join(", ", truncatedSources)}) — сопоставлены только первые {MaxInstanceCandidates:N0} по идентификатору.",
            });
        }

        // Serialized with the shared options, which give camelCase keys and leave non-ASCII text
        // readable in the result.
        return JsonSerializer.Serialize(blocks, BlockJsonOptions);
    }

    /// <summary>
    /// Загружает кандидатов для матчинга для одного (objectType, sourceSystem).
    /// DisplayText = OceId.
    /// </summary>
    private async Task<(IReadOnlyList<ObjectInstanceCandidate> Candidates, bool Truncated)> LoadInstanceCandidatesAsync(
        string objectType,
        string sourceSystem,
        CancellationToken cancellationToken)
    {
        // Pushdown: идентификаторы объектов типа + SourceSystemTag считаются и
        // фильтруются в хранилище агрегатов. Раскладывать сотни тысяч событий типа на
        // клиенте ради списка уникальных ID нельзя.
        var page = await _aggregateReader.GetObjectIdsAsync(
            CurrentBusinessProcessId,
            objectType,
            new[] { sourceSystem },
            MaxInstanceCandidates,
            cancellationToken);

        // DisplayText = OceId.
        var candidates = page.ObjectIds
            .Select(objectId => new ObjectInstanceCandidate(
                objectType,
                objectId,
                objectId))
            .ToList();

        // Each candidate carries the object type, the ID, and the ID again as display text, so any
        // strategy that reads display text sees the identifier; Truncated is passed through
        // unchanged from the reader page.
        return (candidates, page.Truncated);
    }

    // Описание subset-блоков для Insight + Table surface
    private static List<AiBlock> BuildMatchBlocks(
        string canonicalType,
        string sourceA,
        string sourceB,
        ResolutionStrategy strategy,
        double threshold,
        int sideACount,
        int sideBCount,
        IReadOnlyList<ObjectInstanceMatch> aboveThreshold,
        IReadOnlyList<ObjectInstanceMatch> belowThreshold)
    {
        // Severity is improvement when at least one relation was written and anomaly otherwise;
        // the threshold is printed with two decimals.
        var summary = new InsightBlock
        {
            Severity = aboveThreshold.Count > 0 ? "improvement" : "anomaly",
            Title = $"Cross-system matching: {canonicalType} ({sourceA} ↔ {sourceB})",
            Description = $"Strategy: **{strategy}** (threshold {threshold:F2}). " +
                          $"sideA={sideACount}, sideB={sideBCount}. " +
                          $"Авто-matched: **{aboveThreshold.Count}** (canonical_match relations записаны). " +
                          $"Низко-уверенные пары для review: **{belowThreshold.Count}**.",
        };

        var blocks = new List<AiBlock> { summary };

        // The review table appears only when some pairs fell below the threshold.
        if (belowThreshold.Count > 0)
        {
            // Rows keep the 20 most confident low pairs: 35 pairs below 0.7 give 20 rows and
            // MaxRows 20, while 5 pairs give 5 and 5. Confidence is sent as a three-decimal string
            // formatted with the current culture, not as a number.
            var lowConfTable = new TableBlock
            {
                Columns = new List<TableColumn>
                {
                    new() { Key = "idA", Title = $"ID ({sourceA})" },
                    new() { Key = "idB", Title = $"ID ({sourceB})" },
                    new() { Key = "confidence", Title = "Confidence" },
                },
                Rows = belowThreshold
                    .OrderByDescending(match => match.Confidence)
                    .Take(20)
                    .Select(match => new Dictionary<string, JsonElement>
                    {
                        ["idA"] = JsonSerializer.SerializeToElement(match.IdA, BlockJsonOptions),
                        ["idB"] = JsonSerializer.SerializeToElement(match.IdB, BlockJsonOptions),
                        ["confidence"] = JsonSerializer.SerializeToElement(match.Confidence.ToString("F3"), BlockJsonOptions),
                    })
                    .ToList(),
                MaxRows = Math.Min(belowThreshold.Count, 20),
                Downloadable = false,
            };
            blocks.Add(lowConfTable);
        }

        return blocks;
    }

    /// <summary>
    /// Wraps a single anomaly insight in an array so error results have the same JSON shape as
    /// successful ones.
    /// </summary>
    private static string AnomalyBlock(string title, string description)
    {
        return JsonSerializer.Serialize(
            new AiBlock[]
            {
                new InsightBlock
                {
                    Severity = "anomaly",
                    Title = title,
                    Description = description,
                },
            },
            BlockJsonOptions);
    }

    /// <summary>
    /// A single shared options instance, since System.Text.Json caches type metadata per options
    /// object. Nulls are omitted, and relaxed escaping keeps Cyrillic text and symbols such as ↔
    /// unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions BlockJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
