/*
 * Uses a language model to turn the document fragments and known steps of one bounded subprocess
 * into further BPMN-style elements, one element kind per call: events, gateways, roles with pools,
 * data objects and stores, and business objects. Each public Extract method keeps only the
 * boundary's in-scope fragments and renders them with the numbered step list through
 * PrepareContext. It wraps that context in a Russian instruction text and sends it, with a strict
 * JSON schema, to ILLMService.CompleteStructured. The typed reply is converted into ProcessStepDto
 * nodes and ProcessConnectionDto edges with fresh GUIDs, and some converters check step references
 * against the supplied steps. The only ordering between calls is that ExtractRolesAsync can take
 * the result of ExtractEventsAsync, so that event nodes can be given roles too.
 */
using WelveLia.AI.Models;
using WelveLia.AI.Services;
using WelveLia.Infrastructure.Ai.Models;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Holds no state beyond its two injected dependencies, so one instance can serve several
/// subprocesses in turn. The public phases are independent of each other, except that the event
/// result can be passed on to role extraction.
/// </summary>
public class ProcessElementsExtractionService
{
    /// <summary>
    /// Records the start and element counts of each phase, and every gateway or role responsibility
    /// that is dropped, together with the subprocess name.
    /// </summary>
    private readonly ILogger<ProcessElementsExtractionService> _logger;
    /// <summary>
    /// The only source of extracted content; every Call*Async method goes through its
    /// CompleteStructured method with a serialized schema.
    /// </summary>
    private readonly ILLMService _llmService;

    public ProcessElementsExtractionService(
        ILogger<ProcessElementsExtractionService> logger,
        ILLMService llmService)
    {
        _logger = logger;
        _llmService = llmService;
    }

    /// <summary>
    /// Фаза 2: Извлечение событий для bounded subprocess
    /// </summary>
    public async Task<EventExtractionResult> ExtractEventsAsync(
        ProcessBoundary boundary,
        List<ProcessStepDto> steps,
        List<DocFragment> allFragments,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Extracting events for subprocess: {Name}",
            boundary.SubprocessName);

        // Filter fragments to in-scope for this subprocess
        var scopedFragments = allFragments
            .Where(f => boundary.InScopeFragmentIds.Contains(f.Id))
            .ToList();

        // Steps come first in the context, with their IDs, so the model can copy them into
        // related_step_id. Fragments carry [Fragment id] markers that the prompt tells the model
        // to cite in fragment_ids.
        var context = PrepareContext(scopedFragments, steps);

        // This branch returns an empty EventExtractionResult without any model call, so callers
        // get empty lists rather than null.
        if (string.IsNullOrWhiteSpace(context))
        {
            _logger.LogWarning(
                "Empty context for subprocess: {Name}, skipping events extraction",
                boundary.SubprocessName);
            return new EventExtractionResult();
        }

        // Tells the model, in Russian, to extract only events that the text states or implies. It
        // must not turn alternative step outcomes into end events, must tie each event to a listed
        // step ID, and must pick boundary or inline attachment for intermediate events. The
        // boundary's start and end signals are joined with ", " as hints; an empty signal list
        // leaves nothing after the colon.
        var systemPrompt = $@"Тебе дан набор фрагментов внутреннего регламента одной компании (русский язык).
Эти фрагменты относятся к подпроцессу ""{boundary.SubprocessName}"".

Твоя задача — извлечь события процесса (start/end/intermediate) и классифицировать их по BPMN.

ВАЖНО: Все названия, описания и триггеры событий генерируй СТРОГО на русском языке. НЕ используй английский.

КРИТИЧЕСКИ ВАЖНО:
- Извлекай ТОЛЬКО события, ЯВНО описанные или подразумеваемые в тексте документа. НЕ придумывай события, которых нет в источнике
- НЕ создавай end-события для альтернативных исходов шага, которые ведут к другим шагам процесса — это ветвления (gateways), а не события. Они будут обработаны на отдельном этапе
- End-события создавай ТОЛЬКО для реальных завершений процесса, описанных в тексте (уведомление отправлено, документ закрыт, процесс завершён)
- Start-события — это триггеры запуска процесса, описанные в тексте (получение заявки, поступление документа, сигнал из внешней системы)
- Intermediate-события — ТОЛЬКО если в тексте явно описаны таймеры ожидания, промежуточные сообщения, эскалации

ПРАВИЛА ПРИВЯЗКИ К ШАГАМ (related_step_id):
- Для КАЖДОГО события ОБЯЗАТЕЛЬНО укажи related_step_id — ID шага из списка «Шаги процесса»
- Start-события: related_step_id = ID первого шага, к которому ведёт событие
- End-события: related_step_id = ID последнего шага, после которого наступает завершение
- Intermediate-события: related_step_id = ID шага, ВО ВРЕМЯ выполнения которого возникает событие

ПРАВИЛА ДЛЯ INTERMEDIATE-СОБЫТИЙ (attachment_type):
- ""boundary"" — событие происходит ВО ВРЕМЯ выполнения шага (таймер ожидания на шаге, ошибка при выполнении шага). В BPMN это граничное событие, прикреплённое к задаче
- ""inline"" — событие происходит МЕЖДУ шагами в основном потоке (получение сообщения перед следующим шагом). В BPMN это промежуточное событие в потоке
- Для start/end событий attachment_type не указывается (пустая строка)

Типы событий BPMN:
- None: обычное событие без специального типа
- Message: получение/отправка сообщения
- Timer: временное событие (дата, таймер, цикл)
- Conditional: условие
- Signal: сигнал
- Error: ошибка
- Escalation: эскалация
- Compensation: компенсация
- Link: связь
- Cancel: отмена
- Multiple: множественное

Для каждого события определи:
1. Тип события (event_type): ""start"" | ""intermediate"" | ""end""
2. Тип BPMN (bpmn_type): один из типов выше
3. Название события (name)
4. Описание события (description)
5. Что запускает событие (trigger) — для start/intermediate
6. Бросает или ловит (throw_or_catch): ""throw"" | ""catch"" | null
7. ID связанного шага (related_step_id) — GUID шага из списка шагов. ОБЯЗАТЕЛЬНО для каждого события
8. Тип прикрепления (attachment_type): ""boundary"" | ""inline"" | """" (пустая строка для start/end)
9. ID фрагментов (fragment_ids) — массив GUID из маркеров [Fragment ...] в тексте
10. Уверенность (confidence) — от 0.0 до 1.0

Сигналы старта из границ подпроцесса: {string.Join(", ", boundary.StartSignals)}
Сигналы завершения из границ подпроцесса: {string.Join(", ", boundary.EndSignals)}

Контекст:
{context}";

        // Throws InvalidOperationException when the service yields null, so a missing reply never
        // becomes an empty result here. The cancellation token is passed straight through.
        var analysis = await CallEventsExtractionAsync(systemPrompt, ct);
        // The converter assigns a new GUID to every event. Later phases that reference events,
        // such as roles, must use the IDs in this result, not anything the model produced.
        var result = ConvertToProcessEvents(analysis, boundary.SubprocessName);

        // The counts come from the ProcessEvent lists. The converter fills these together with the
        // matching node lists, so both have the same sizes.
        _logger.LogInformation(
            "Extracted {StartCount} start, {IntermediateCount} intermediate, {EndCount} end events for subprocess '{SubprocessName}'",
            result.Events.StartEvents.Count,
            result.Events.IntermediateEvents.Count,
            result.Events.EndEvents.Count,
            boundary.SubprocessName);

        return result;
    }

    /// <summary>
    /// Фаза 3: Извлечение шлюзов для bounded subprocess
    /// </summary>
    public async Task<GatewayExtractionResult> ExtractGatewaysAsync(
        ProcessBoundary boundary,
        List<ProcessStepDto> steps,
        List<DocFragment> allFragments,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Extracting gateways for subprocess: {Name}",
            boundary.SubprocessName);

        // Filter fragments to in-scope for this subprocess
        var scopedFragments = allFragments
            .Where(f => boundary.InScopeFragmentIds.Contains(f.Id))
            .ToList();

        // Steps are rendered with their IDs because every from_step_id and to_step_id in the reply
        // is later checked against exactly this list.
        var context = PrepareContext(scopedFragments, steps);

        if (string.IsNullOrWhiteSpace(context))
        {
            _logger.LogWarning(
                "Empty context for subprocess: {Name}, skipping gateways extraction",
                boundary.SubprocessName);
            return new GatewayExtractionResult();
        }

        // Asks for branches only where the text explicitly gives variants, yes/no style decisions
        // (exclusive) or parallel actions (parallel). Step IDs must be copied from the list
        // without brackets, phrases like "next stage" must be mapped to the matching step, and
        // each outcome must lead to a different step.
        var systemPrompt = $@"Тебе дан набор фрагментов внутреннего регламента одной компании (русский язык).
Эти фрагменты относятся к подпроцессу ""{boundary.SubprocessName}"".

Твоя задача — найти условия и ветвления процесса и определить их исходы.

ВАЖНО: Все названия, условия и описания генерируй СТРОГО на русском языке. НЕ используй английский.

КРИТИЧЕСКИ ВАЖНО:
- Используй ТОЛЬКО step_id из списка «Шаги процесса» выше (значения после ID=, например a6c20127-86ad-460e-8101-6c0be342042c)
- НЕ придумывай новые ID — копируй GUID точно как есть, БЕЗ квадратных скобок
- Если не можешь определить to_step_id для исхода — укажи ID ближайшего по логике шага из списка
- Создавай шлюзы ТОЛЬКО на основе ветвлений, ЯВНО описанных в тексте документа. Каждый шлюз ДОЛЖЕН быть обоснован конкретным условием или вариантом из текста
- НЕ придумывай ветвления, которых нет в исходном документе, даже если они кажутся логичными

Где искать ветвления:
- Шаг имеет несколько «Вариант 1», «Вариант 2», «Вариант 3» в Выходах → XOR-шлюз (exclusive)
- Условия типа «Да/Нет», «Согласовано/Отклонено», «Соответствует/Не соответствует», присутствующие в тексте → XOR-шлюз
- Параллельные действия, ЯВНО описанные в тексте → AND-шлюз (parallel)

Как определять to_step_id для исходов:
- В тексте часто есть указания «далее Шаг 2.3», «далее Этап 3», «далее Этап 4» — найди шаг с соответствующим названием в списке шагов и используй его ID
- Если исход ведёт к «закрытие», «отклонение», «отказ» — ищи шаг с соответствующим названием (например, «Закрытие ЗНИ»)
- Если исход ведёт к следующему этапу — ищи шаг с номером этого этапа
- КАЖДЫЙ исход ДОЛЖЕН вести к РАЗНОМУ шагу. Если все исходы ведут к одному шагу — это ошибка

Для каждого ветвления определи:
1. ID шага, после которого происходит ветвление (from_step_id) — ТОЛЬКО из списка шагов
2. Условие ветвления (condition)
3. Массив возможных исходов (outcomes):
   - Название исхода (label): краткое, 2-5 слов
   - ID следующего шага для этого исхода (to_step_id) — ТОЛЬКО из списка шагов
   - Описание условия (description)
4. Тип ветвления (gateway_type): ""exclusive"" | ""parallel"" | ""inclusive""
5. ID фрагментов (fragment_ids) — массив GUID из маркеров [Fragment ...] в тексте
6. Уверенность (confidence) — от 0.0 до 1.0

Контекст:
{context}";

        // Fails with InvalidOperationException on a null reply, like the event phase.
        var analysis = await CallGatewaysExtractionAsync(systemPrompt, ct);
        // The same steps list is passed again so that the converter can drop gateways whose
        // source, or outcomes whose target, is not among these step IDs.
        var result = ConvertToGatewayNodesAndConnections(analysis, steps, boundary.SubprocessName);

        // Only gateways that passed validation are counted; the connections created for them are
        // not logged.
        _logger.LogInformation(
            "Extracted {GatewayCount} gateways for subprocess '{SubprocessName}'",
            result.GatewayNodes.Count,
            boundary.SubprocessName);

        return result;
    }

    /// <summary>
    /// Фаза 4: Извлечение ролей/пулов для bounded subprocess
    /// </summary>
    public async Task<RolesExtractionResult> ExtractRolesAsync(
        ProcessBoundary boundary,
        List<ProcessStepDto> steps,
        List<DocFragment> allFragments,
        EventExtractionResult? eventResult,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Extracting roles for subprocess: {Name}",
            boundary.SubprocessName);

        // Filter fragments to in-scope for this subprocess
        var scopedFragments = allFragments
            .Where(f => boundary.InScopeFragmentIds.Contains(f.Id))
            .ToList();

        // Prepare combined list of all elements (steps + events)
        var allElements = new List<ProcessStepDto>();
        // Steps go first, then start, intermediate and end events in that order. This order sets
        // the 1-based numbering that the model sees in the context.
        allElements.AddRange(steps);

        // With a null eventResult only steps are offered. Roles can then attach only to steps, and
        // events get no pool mapping.
        if (eventResult != null)
        {
            // Event nodes carry the GUIDs created in ConvertToProcessEvents. Passing the same
            // result object used elsewhere keeps role assignments pointing at nodes that exist
            // downstream.
            allElements.AddRange(eventResult.StartEventNodes);
            allElements.AddRange(eventResult.IntermediateEventNodes);
            allElements.AddRange(eventResult.EndEventNodes);
        }

        var context = PrepareContext(scopedFragments, allElements);

        if (string.IsNullOrWhiteSpace(context))
        {
            _logger.LogWarning(
                "Empty context for subprocess: {Name}, skipping roles extraction",
                boundary.SubprocessName);
            return new RolesExtractionResult();
        }

        // Asks for roles mentioned explicitly in the text, with a normalized name to avoid
        // duplicates, a role type, synonyms and RACI-typed responsibilities per step or event ID.
        // Every step should get at least one role.
        var systemPrompt = $@"Тебе дан набор фрагментов внутреннего регламента одной компании (русский язык).
Эти фрагменты относятся к подпроцессу ""{boundary.SubprocessName}"".

Твоя задача — извлечь участников и роли процесса и назначить их на шаги и события.

ВАЖНО: Все названия ролей генерируй СТРОГО на русском языке. НЕ используй английский.

КРИТИЧЕСКИ ВАЖНО:
- Извлекай ТОЛЬКО роли и участников, ЯВНО упомянутых в тексте документа. НЕ придумывай роли, которых нет в источнике
- В поле step_id используй ТОЛЬКО ID из списка «Шаги процесса» выше (значения после ID=)
- НЕ придумывай новые ID — копируй GUID точно как есть, БЕЗ квадратных скобок
- Каждый шаг должен быть назначен хотя бы одной роли из числа найденных в тексте

Для каждой роли определи:
1. Нормализованное название роли (role_name) — избегай дублей
2. Тип роли (role_type): ""person"" | ""system"" | ""department"" | ""external""
3. Альтернативные названия этой роли (synonyms)
4. Массив шагов и событий, за которые отвечает роль (responsibilities):
   - ID шага или события (step_id) — ТОЛЬКО из списка шагов/событий выше
   - Тип ответственности (responsibility_type): ""responsible"" | ""accountable"" | ""consulted"" | ""informed""
5. ID фрагментов (fragment_ids) — массив GUID из маркеров [Fragment ...] в тексте
6. Уверенность (confidence) — от 0.0 до 1.0

Примеры нормализации:
- ""менеджер по продажам"", ""специалист отдела продаж"" → ""Менеджер по продажам""
- ""бухгалтер"", ""сотрудник бухгалтерии"" → ""Бухгалтер""

Контекст:
{context}";

        var analysis = await CallRolesExtractionAsync(systemPrompt, ct);
        // allElements, not steps alone, becomes the validation set, so responsibilities that name
        // an event node ID are accepted as well.
        var result = ConvertToPoolsAndLanes(analysis, allElements, boundary.SubprocessName);

        // The converter creates one pool node per returned role entry, so the pool count equals
        // the number of roles, even when some names repeat.
        _logger.LogInformation(
            "Extracted {RoleCount} roles, created {PoolCount} pools/lanes for subprocess '{SubprocessName}'",
            result.Roles.Count,
            result.PoolNodes.Count,
            boundary.SubprocessName);

        return result;
    }

    /// <summary>
    /// Фаза 5: Извлечение объектов данных для bounded subprocess
    /// </summary>
    public async Task<DataExtractionResult> ExtractDataObjectsAsync(
        ProcessBoundary boundary,
        List<ProcessStepDto> steps,
        List<DocFragment> allFragments,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Extracting data objects for subprocess: {Name}",
            boundary.SubprocessName);

        // Filter fragments to in-scope for this subprocess
        var scopedFragments = allFragments
            .Where(f => boundary.InScopeFragmentIds.Contains(f.Id))
            .ToList();

        // The context for data objects includes the steps only, not any event nodes.
        var context = PrepareContext(scopedFragments, steps);

        if (string.IsNullOrWhiteSpace(context))
        {
            _logger.LogWarning(
                "Empty context for subprocess: {Name}, skipping data objects extraction",
                boundary.SubprocessName);
            return new DataExtractionResult();
        }

        // Asks the model to classify documents, forms and files as dataObject and databases or
        // systems as dataStorage. For each item it must also list related step IDs and, per step,
        // an input or output operation.
        var systemPrompt = $@"Тебе дан набор фрагментов внутреннего регламента одной компании (русский язык).
Эти фрагменты относятся к подпроцессу ""{boundary.SubprocessName}"".

Твоя задача — извлечь объекты данных (документы, формы, файлы) и хранилища данных (базы данных, системы).

ВАЖНО: Все названия и описания генерируй СТРОГО на русском языке. НЕ используй английский.

КРИТИЧЕСКИ ВАЖНО:
- Извлекай ТОЛЬКО объекты данных, ЯВНО упомянутые в тексте документа. НЕ придумывай документы, формы или системы, которых нет в источнике
- В поле related_step_ids используй ТОЛЬКО ID из списка «Шаги процесса» выше (значения после ID=)
- НЕ придумывай новые ID — копируй GUID точно как есть, БЕЗ квадратных скобок

Для каждого объекта данных определи:
1. Тип (data_type): ""dataObject"" | ""dataStorage""
   - dataObject: документ, форма, файл, который создается, читается или изменяется
   - dataStorage: база данных, система, хранилище, где данные постоянно хранятся
2. Название (name): краткое название документа/системы
3. Описание (description): что это за данные
4. ID шагов, которые используют эти данные (related_step_ids) — ТОЛЬКО из списка шагов
5. Тип операции для каждого шага (operations): ""input"" | ""output""
   - input: шаг читает/использует эти данные
   - output: шаг создает/изменяет эти данные
6. ID фрагментов (fragment_ids) — массив GUID из маркеров [Fragment ...] в тексте
7. Уверенность (confidence) — от 0.0 до 1.0

Примеры:
- ""Заявка на отпуск"" → dataObject (документ)
- ""CRM система"" → dataStorage (хранилище)
- ""Акт выполненных работ"" → dataObject (документ)
- ""База данных клиентов"" → dataStorage (хранилище)

Контекст:
{context}";

        // Fails with InvalidOperationException on a null reply.
        var analysis = await CallDataObjectsExtractionAsync(systemPrompt, ct);
        var result = ConvertToDataNodes(analysis, steps, boundary.SubprocessName);

        // The schema's enum limits data_type to the two values that the converter sorts into these
        // two lists.
        _logger.LogInformation(
            "Extracted {DataObjectCount} data objects, {DataStorageCount} data storages for subprocess '{SubprocessName}'",
            result.DataObjectNodes.Count,
            result.DataStorageNodes.Count,
            boundary.SubprocessName);

        return result;
    }

    /// <summary>
    /// Фаза 6: Извлечение бизнес-объектов (подуровень data)
    /// </summary>
    public async Task<BusinessObjectExtractionResult> ExtractBusinessObjectsAsync(
        ProcessBoundary boundary,
        List<ProcessStepDto> steps,
        List<DocFragment> allFragments,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "Extracting business objects for subprocess: {Name}",
            boundary.SubprocessName);

        // Filter fragments to in-scope for this subprocess
        var scopedFragments = allFragments
            .Where(f => boundary.InScopeFragmentIds.Contains(f.Id))
            .ToList();

        // The same fragment scoping and context layout as the data object phase, since business
        // objects are a sub-level of data.
        var context = PrepareContext(scopedFragments, steps);

        if (string.IsNullOrWhiteSpace(context))
        {
            _logger.LogWarning(
                "Empty context for subprocess: {Name}, skipping business objects extraction",
                boundary.SubprocessName);
            return new BusinessObjectExtractionResult();
        }

        // Asks for products, risks, entities and clusters mentioned in the text. Each object gets
        // related step IDs and one interaction type: creates, uses, modifies or manages.
        var systemPrompt = $@"Тебе дан набор фрагментов внутреннего регламента одной компании (русский язык).
Эти фрагменты относятся к подпроцессу ""{boundary.SubprocessName}"".

Твоя задача — извлечь бизнес-объекты, с которыми работает процесс.

ВАЖНО: Все названия и описания генерируй СТРОГО на русском языке. НЕ используй английский.

КРИТИЧЕСКИ ВАЖНО:
- Извлекай ТОЛЬКО бизнес-объекты, ЯВНО упомянутые в тексте документа. НЕ придумывай продукты, риски или сущности, которых нет в источнике
- В поле related_step_ids используй ТОЛЬКО ID из списка «Шаги процесса» выше (значения после ID=)
- НЕ придумывай новые ID — копируй GUID точно как есть, БЕЗ квадратных скобок

Для каждого бизнес-объекта определи:
1. Тип объекта (object_type): ""product"" | ""risk"" | ""entity"" | ""cluster""
   - product: продукт или услуга, которая создается, продается или передается в процессе
   - risk: риск, который нужно учитывать, управлять или минимизировать в процессе
   - entity: бизнес-объект (клиент, заказ, договор, заявка и т.д.), который обрабатывается в процессе
   - cluster: группа связанных объектов или информационный кластер (например, ""Данные клиента"", ""Финансовая информация"")
2. Название (name): краткое название объекта
3. Описание (description): что это за объект и как он используется в процессе
4. ID шагов, которые работают с этим объектом (related_step_ids) — ТОЛЬКО из списка шагов
5. Тип взаимодействия (interaction_type): ""creates"" | ""uses"" | ""modifies"" | ""manages""
   - creates: шаг создает этот объект
   - uses: шаг использует/читает этот объект
   - modifies: шаг изменяет этот объект
   - manages: шаг управляет этим объектом (для рисков)
6. ID фрагментов (fragment_ids) — массив GUID источников
7. Уверенность (confidence) — от 0.0 до 1.0

Примеры:
- ""Кредитный продукт"" → product
- ""Риск невозврата платежа"" → risk
- ""Заявка клиента"" → entity
- ""Информация о клиенте"" → cluster

Контекст:
{context}";

        // Fails with InvalidOperationException on a null reply.
        var analysis = await CallBusinessObjectsExtractionAsync(systemPrompt, ct);
        var result = ConvertToBusinessObjectNodes(analysis, steps, boundary.SubprocessName);

        // Object types outside the four known values are counted under entities, because the
        // converter files them there.
        _logger.LogInformation(
            "Extracted {ProductCount} products, {RiskCount} risks, {EntityCount} entities, {ClusterCount} clusters for subprocess '{SubprocessName}'",
            result.ProductNodes.Count,
            result.RiskNodes.Count,
            result.EntityNodes.Count,
            result.ClusterNodes.Count,
            boundary.SubprocessName);

        return result;
    }

    /// <summary>
    /// Builds the single text block that every phase sends. First comes a header telling the model
    /// to use the values after ID= as step_id, then the numbered steps, then the fragments. For two
    /// steps the step part reads "1. ID=a | Name - Description" and "2. ID=b | ...", one per line.
    /// </summary>
    private string PrepareContext(
        List<DocFragment> fragments,
        List<ProcessStepDto> steps)
    {
        // Fragments keep their input order and are separated by a blank line, "---" and another
        // blank line. Each fragment opens with its [Fragment id] marker followed by its
        // ContentPlain text.
        var fragmentsText = string.Join("\n\n---\n\n",
            fragments.Select(f => $"[Fragment {f.Id}]\n{f.ContentPlain}"));

        // Numbering is 1-based and comes only from list position. Step IDs are printed verbatim,
        // without brackets, which is the form the converters compare against.
        var stepsText = string.Join("\n",
            steps.Select((s, i) => $"{i + 1}. ID={s.Id} | {s.Name} - {s.Description}"));

        // The section headings are fixed text, so the model always sees the same two section
        // names, whatever the input lists hold.
        return $"Шаги процесса (используй значения после ID= как step_id):\n{stepsText}\n\nФрагменты документов:\n{fragmentsText}";
    }

    /// <summary>
    /// Serializes the anonymous schema object to JSON text and passes it, with the prompt, an empty
    /// string and null, to the service, which returns the typed reply. A null reply becomes
    /// InvalidOperationException instead of reaching the converter.
    /// </summary>
    private async Task<EventsAnalysisResponse> CallEventsExtractionAsync(string prompt, CancellationToken ct)
    {
        var schema = System.Text.Json.JsonSerializer.Serialize(BuildEventsJsonSchema());
        var result = await _llmService.CompleteStructured<EventsAnalysisResponse>(
            prompt,
            "",
            schema,
            null,
            ct);
        return result ?? throw new InvalidOperationException("The language model returned no response for event extraction.");
    }

    /// <summary>
    /// Follows the same request pattern as the event call, using the gateway schema and reply type.
    /// </summary>
    private async Task<GatewaysAnalysisResponse> CallGatewaysExtractionAsync(string prompt, CancellationToken ct)
    {
        var schema = System.Text.Json.JsonSerializer.Serialize(BuildGatewaysJsonSchema());
        var result = await _llmService.CompleteStructured<GatewaysAnalysisResponse>(
            prompt,
            "",
            schema,
            null,
            ct);
        return result ?? throw new InvalidOperationException("The language model returned no response for gateway extraction.");
    }

    /// <summary>
    /// Follows the same request pattern, using the roles schema; the reply feeds
    /// ConvertToPoolsAndLanes.
    /// </summary>
    private async Task<RolesAnalysisResponse> CallRolesExtractionAsync(string prompt, CancellationToken ct)
    {
        var schema = System.Text.Json.JsonSerializer.Serialize(BuildRolesJsonSchema());
        var result = await _llmService.CompleteStructured<RolesAnalysisResponse>(
            prompt,
            "",
            schema,
            null,
            ct);
        return result ?? throw new InvalidOperationException("The language model returned no response for role extraction.");
    }

    /// <summary>
    /// Follows the same request pattern, using the data objects schema.
    /// </summary>
    private async Task<DataObjectsAnalysisResponse> CallDataObjectsExtractionAsync(string prompt, CancellationToken ct)
    {
        var schema = System.Text.Json.JsonSerializer.Serialize(BuildDataObjectsJsonSchema());
        var result = await _llmService.CompleteStructured<DataObjectsAnalysisResponse>(
            prompt,
            "",
            schema,
            null,
            ct);
        return result ?? throw new InvalidOperationException("The language model returned no response for data object extraction.");
    }

    /// <summary>
    /// Follows the same request pattern, using the business objects schema.
    /// </summary>
    private async Task<BusinessObjectsAnalysisResponse> CallBusinessObjectsExtractionAsync(string prompt, CancellationToken ct)
    {
        var schema = System.Text.Json.JsonSerializer.Serialize(BuildBusinessObjectsJsonSchema());
        var result = await _llmService.CompleteStructured<BusinessObjectsAnalysisResponse>(
            prompt,
            "",
            schema,
            null,
            ct);
        return result ?? throw new InvalidOperationException("The language model returned no response for business object extraction.");
    }

    /// <summary>
    /// The wrapper carries a name, strict = true and the schema itself. All ten event fields are
    /// listed in required and additionalProperties is false, so every item must fill every field.
    /// Absent values are therefore sent as "none" for throw_or_catch and as "" for attachment_type,
    /// and confidence is bounded to 0.0–1.0.
    /// </summary>
    private static object BuildEventsJsonSchema() =>
        new
        {
            name = "process_events_extraction",
            strict = true,
            schema = new
            {
                type = "object",
                properties = new
                {
                    events = new
                    {
                        type = "array",
                        description = "Извлеченные события процесса",
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                event_type = new { type = "string", description = "Тип события", @enum = new[] { "start", "intermediate", "end" } },
                                bpmn_type = new { type = "string", description = "Тип BPMN события", @enum = new[] { "None", "Message", "Timer", "Conditional", "Signal", "Error", "Escalation", "Compensation", "Link", "Cancel", "Multiple" } },
                                name = new { type = "string", description = "Название события" },
                                description = new { type = "string", description = "Описание события" },
                                trigger = new { type = "string", description = "Что запускает событие" },
                                throw_or_catch = new { type = "string", description = "Бросает или ловит событие", @enum = new[] { "throw", "catch", "none" } },
                                related_step_id = new { type = "string", description = "ID связанного шага (GUID из списка шагов). Для start — первый шаг после события, для end — последний шаг перед завершением, для intermediate — шаг, во время которого возникает событие" },
                                attachment_type = new { type = "string", description = "Тип прикрепления для intermediate-событий: boundary (на границе задачи) или inline (в потоке между шагами). Пустая строка для start/end", @enum = new[] { "boundary", "inline", "" } },
                                fragment_ids = new { type = "array", description = "ID фрагментов (GUID)", items = new { type = "string" } },
                                confidence = new { type = "number", description = "Уровень уверенности от 0.0 до 1.0", minimum = 0.0, maximum = 1.0 }
                            },
                            required = new[] { "event_type", "bpmn_type", "name", "description", "trigger", "throw_or_catch", "related_step_id", "attachment_type", "fragment_ids", "confidence" },
                            additionalProperties = false
                        }
                    }
                },
                required = new[] { "events" },
                additionalProperties = false
            }
        };

    /// <summary>
    /// Each gateway holds a nested outcomes array of label, to_step_id and description. The schema
    /// does not enforce a minimum number of outcomes or distinct targets; the converter checks for
    /// at least two outcomes with valid targets.
    /// </summary>
    private static object BuildGatewaysJsonSchema() =>
        new
        {
            name = "process_gateways_extraction",
            strict = true,
            schema = new
            {
                type = "object",
                properties = new
                {
                    gateways = new
                    {
                        type = "array",
                        description = "Извлеченные ветвления процесса",
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                from_step_id = new { type = "string", description = "ID шага, после которого происходит ветвление" },
                                condition = new { type = "string", description = "Условие ветвления" },
                                gateway_type = new { type = "string", description = "Тип ветвления", @enum = new[] { "exclusive", "parallel", "inclusive" } },
                                outcomes = new
                                {
                                    type = "array",
                                    description = "Возможные исходы ветвления",
                                    items = new
                                    {
                                        type = "object",
                                        properties = new
                                        {
                                            label = new { type = "string", description = "Название исхода" },
                                            to_step_id = new { type = "string", description = "ID следующего шага для этого исхода" },
                                            description = new { type = "string", description = "Описание условия" }
                                        },
                                        required = new[] { "label", "to_step_id", "description" },
                                        additionalProperties = false
                                    }
                                },
                                fragment_ids = new { type = "array", description = "ID фрагментов (GUID)", items = new { type = "string" } },
                                confidence = new { type = "number", description = "Уровень уверенности от 0.0 до 1.0", minimum = 0.0, maximum = 1.0 }
                            },
                            required = new[] { "from_step_id", "condition", "gateway_type", "outcomes", "fragment_ids", "confidence" },
                            additionalProperties = false
                        }
                    }
                },
                required = new[] { "gateways" },
                additionalProperties = false
            }
        };

    /// <summary>
    /// Each role carries RACI responsibilities, each naming a step ID and one of four
    /// responsibility types. ConvertToPoolsAndLanes ranks these types to choose a step's pool.
    /// </summary>
    private static object BuildRolesJsonSchema() =>
        new
        {
            name = "process_roles_extraction",
            strict = true,
            schema = new
            {
                type = "object",
                properties = new
                {
                    roles = new
                    {
                        type = "array",
                        description = "Извлеченные роли и участники процесса",
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                role_name = new { type = "string", description = "Нормализованное название роли" },
                                role_type = new { type = "string", description = "Тип роли", @enum = new[] { "person", "system", "department", "external" } },
                                synonyms = new { type = "array", description = "Альтернативные названия роли", items = new { type = "string" } },
                                responsibilities = new
                                {
                                    type = "array",
                                    description = "Ответственности роли за шаги",
                                    items = new
                                    {
                                        type = "object",
                                        properties = new
                                        {
                                            step_id = new { type = "string", description = "ID шага" },
                                            responsibility_type = new { type = "string", description = "Тип ответственности (RACI)", @enum = new[] { "responsible", "accountable", "consulted", "informed" } }
                                        },
                                        required = new[] { "step_id", "responsibility_type" },
                                        additionalProperties = false
                                    }
                                },
                                fragment_ids = new { type = "array", description = "ID фрагментов (GUID)", items = new { type = "string" } },
                                confidence = new { type = "number", description = "Уровень уверенности от 0.0 до 1.0", minimum = 0.0, maximum = 1.0 }
                            },
                            required = new[] { "role_name", "role_type", "synonyms", "responsibilities", "fragment_ids", "confidence" },
                            additionalProperties = false
                        }
                    }
                },
                required = new[] { "roles" },
                additionalProperties = false
            }
        };

    /// <summary>
    /// Asks for both related_step_ids and per-step operations. The converter builds connections
    /// only from operations and stores related_step_ids unchanged as a node property.
    /// </summary>
    private object BuildDataObjectsJsonSchema() =>
        new
        {
            name = "process_data_objects_extraction",
            strict = true,
            schema = new
            {
                type = "object",
                properties = new
                {
                    data_objects = new
                    {
                        type = "array",
                        description = "Извлеченные объекты данных процесса",
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                data_type = new { type = "string", description = "Тип объекта данных", @enum = new[] { "dataObject", "dataStorage" } },
                                name = new { type = "string", description = "Название объекта данных" },
                                description = new { type = "string", description = "Описание объекта данных" },
                                related_step_ids = new { type = "array", description = "Связанные шаги процесса", items = new { type = "string" } },
                                operations = new
                                {
                                    type = "array",
                                    description = "Операции с данными",
                                    items = new
                                    {
                                        type = "object",
                                        properties = new
                                        {
                                            step_id = new { type = "string", description = "ID шага" },
                                            operation_type = new { type = "string", description = "Тип операции", @enum = new[] { "input", "output" } }
                                        },
                                        required = new[] { "step_id", "operation_type" },
                                        additionalProperties = false
                                    }
                                },
                                fragment_ids = new { type = "array", description = "ID фрагментов документа", items = new { type = "string" } },
                                confidence = new { type = "number", description = "Уровень уверенности (0.0-1.0)", minimum = 0.0, maximum = 1.0 }
                            },
                            required = new[] { "data_type", "name", "description", "related_step_ids", "operations", "fragment_ids", "confidence" },
                            additionalProperties = false
                        }
                    }
                },
                required = new[] { "data_objects" },
                additionalProperties = false
            }
        };

    /// <summary>
    /// Allows a single interaction_type per object. That one type therefore sets the direction of
    /// every connection to the object's related steps.
    /// </summary>
    private static object BuildBusinessObjectsJsonSchema() =>
        new
        {
            name = "process_business_objects_extraction",
            strict = true,
            schema = new
            {
                type = "object",
                properties = new
                {
                    business_objects = new
                    {
                        type = "array",
                        description = "Извлеченные бизнес-объекты процесса",
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                object_type = new { type = "string", description = "Тип бизнес-объекта", @enum = new[] { "product", "risk", "entity", "cluster" } },
                                name = new { type = "string", description = "Название бизнес-объекта" },
                                description = new { type = "string", description = "Описание бизнес-объекта" },
                                related_step_ids = new { type = "array", description = "ID шагов, которые работают с этим объектом", items = new { type = "string" } },
                                interaction_type = new { type = "string", description = "Тип взаимодействия с объектом", @enum = new[] { "creates", "uses", "modifies", "manages" } },
                                fragment_ids = new { type = "array", description = "ID фрагментов документа", items = new { type = "string" } },
                                confidence = new { type = "number", description = "Уровень уверенности (0.0-1.0)", minimum = 0.0, maximum = 1.0 }
                            },
                            required = new[] { "object_type", "name", "description", "related_step_ids", "interaction_type", "fragment_ids", "confidence" },
                            additionalProperties = false
                        }
                    }
                },
                required = new[] { "business_objects" },
                additionalProperties = false
            }
        };

    /// <summary>
    /// For each reply item, builds a ProcessEvent and a ProcessStepDto node that share one new
    /// GUID. Both are filed into the start, intermediate or end lists of the result.
    /// </summary>
    private EventExtractionResult ConvertToProcessEvents(
        EventsAnalysisResponse? analysis,
        string subprocessName)
    {
        var result = new EventExtractionResult();

        // A null reply or a null events list yields the empty result without error.
        if (analysis?.Events == null)
            return result;

        foreach (var eventItem in analysis.Events)
        {
            // Missing values fall back to "Unnamed Event", an empty description and BPMN type
            // "None". The schema value "none" becomes null, and confidence is cast to float.
            var processEvent = new ProcessEvent
            {
                Id = Guid.NewGuid().ToString(),
                Name = eventItem.Name ?? "Unnamed Event",
                Description = eventItem.Description ?? string.Empty,
                BpmnType = eventItem.BpmnType ?? "None",
                Trigger = eventItem.Trigger ?? string.Empty,
                ThrowOrCatch = eventItem.ThrowOrCatch == "none" ? null : eventItem.ThrowOrCatch,
                Confidence = (float)eventItem.Confidence
            };

            // related_step_id and attachment_type are stored exactly as the model sent them, with
            // no normalization or check against the steps. A null ThrowOrCatch is stored as an
            // empty string.
            var nodeDto = new ProcessStepDto
            {
                Id = processEvent.Id,
                Name = processEvent.Name,
                Description = processEvent.Description ?? string.Empty,
                Type = MapEventTypeToStepType(eventItem.EventType, processEvent.BpmnType),
                Properties = new Dictionary<string, object>
                {
                    ["bpmn_type"] = processEvent.BpmnType,
                    ["trigger"] = processEvent.Trigger ?? string.Empty,
                    ["throw_or_catch"] = processEvent.ThrowOrCatch ?? string.Empty,
                    ["related_step_id"] = eventItem.RelatedStepId ?? string.Empty,
                    ["attachment_type"] = eventItem.AttachmentType ?? string.Empty,
                    ["confidence"] = processEvent.Confidence,
                    ["fragment_ids"] = eventItem.FragmentIds ?? new List<string>()
                }
            };

            // Matching ignores case. Anything other than start or end, including null and
            // "intermediate", goes to the intermediate lists, which matches the fallback in
            // MapEventTypeToStepType.
            switch (eventItem.EventType?.ToLowerInvariant())
            {
                case "start":
                    result.Events.StartEvents.Add(processEvent);
                    result.StartEventNodes.Add(nodeDto);
                    break;
                case "end":
                    result.Events.EndEvents.Add(processEvent);
                    result.EndEventNodes.Add(nodeDto);
                    break;
                default:
                    result.Events.IntermediateEvents.Add(processEvent);
                    result.IntermediateEventNodes.Add(nodeDto);
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the node type from the event kind plus the BPMN type. A null or unknown event kind is
    /// treated as intermediate.
    /// </summary>
    private string MapEventTypeToStepType(string? eventType, string? bpmnType)
    {
        var baseType = eventType?.ToLower() switch
        {
            "start" => "startEvent",
            "end" => "endEvent",
            "intermediate" => "intermediateEvent",
            _ => "intermediateEvent"
        };

        // Add the BPMN type suffix unless it is None
        if (!string.IsNullOrEmpty(bpmnType) && bpmnType != "None")
        {
            // For example, start with Timer gives "startEventTimer" and end with Message gives
            // "endEventMessage". The BPMN type is appended as received, so its casing becomes part
            // of the type string.
            return $"{baseType}{bpmnType}";
        }

        // With "None", null or an empty BPMN type, only the base name is used, for example
        // "intermediateEvent".
        return baseType;
    }

    /// <summary>
    /// For each gateway that passes validation, adds one gateway node and N+1 connections: one from
    /// the source step to the gateway, and one to each of its N valid outcome targets.
    /// </summary>
    private GatewayExtractionResult ConvertToGatewayNodesAndConnections(
        GatewaysAnalysisResponse? analysis,
        List<ProcessStepDto> steps,
        string subprocessName)
    {
        var result = new GatewayExtractionResult();

        // A null reply or a null gateways list yields the empty result.
        if (analysis?.Gateways == null)
            return result;

        // Build a set of valid step IDs for validation
        var validStepIds = new System.Collections.Generic.HashSet<string>(
            steps.Select(s => s.Id));

        foreach (var gatewayItem in analysis.Gateways)
        {
            // Skip gatewayItems with IDs not in the steps list
            var normalizedFromStepId = NormalizeStepId(gatewayItem.FromStepId ?? string.Empty);
            // The comparison uses the normalized ID and the HashSet's default comparer, so the IDs
            // must match the step IDs exactly, including case.
            if (!validStepIds.Contains(normalizedFromStepId))
            {
                _logger.LogWarning(
                    "Gateway '{Condition}' references non-existent from_step_id '{FromStepId}' in subprocess '{Name}', skipping",
                    gatewayItem.Condition, normalizedFromStepId, subprocessName);
                continue;
            }

            // Outcomes with an empty target or a target not in the steps list are dropped one by
            // one; the gateway keeps the rest.
            var validOutcomes = (gatewayItem.Outcomes ?? new List<GatewayOutcome>())
                .Where(o => !string.IsNullOrEmpty(o.ToStepId) && validStepIds.Contains(NormalizeStepId(o.ToStepId)))
                .ToList();

            // For example, three outcomes with one unknown target leave two, and the gateway is
            // kept. Two outcomes with one unknown target leave one, so nothing is emitted for this
            // gateway. Outcomes pointing at the same step are still counted separately.
            if (validOutcomes.Count < 2)
            {
                _logger.LogWarning(
                    "Gateway '{Condition}' has {Count} valid outcomes (need ≥2) in subprocess '{Name}', skipping",
                    gatewayItem.Condition, validOutcomes.Count, subprocessName);
                continue;
            }

            // The gateway gets its own fresh GUID, which both its incoming and outgoing
            // connections reference.
            var gatewayNodeId = Guid.NewGuid().ToString();

            // Create gateway node with normalized from_step_id
            var gatewayNode = new ProcessStepDto
            {
                Id = gatewayNodeId,
                Name = gatewayItem.Condition ?? "Шлюз",
                Description = gatewayItem.Condition ?? string.Empty,
                Type = MapGatewayTypeToStepType(gatewayItem.GatewayType),
                Properties = new Dictionary<string, object>
                {
                    ["gateway_type"] = gatewayItem.GatewayType ?? "exclusive",
                    ["confidence"] = (float)gatewayItem.Confidence,
                    ["fragment_ids"] = gatewayItem.FragmentIds ?? new List<string>(),
                    ["from_step_id"] = normalizedFromStepId
                }
            };

            // The gateway node is added only after both checks have passed, so the node list and
            // the connection list stay in step.
            result.GatewayNodes.Add(gatewayNode);

            // Create connection from source step to gateway
            var connectionToGateway = new ProcessConnectionDto
            {
                Id = Guid.NewGuid().ToString(),
                FromStepId = normalizedFromStepId,
                ToStepId = gatewayNodeId,
                Type = "normal"
            };
            // The edge from the source step to the gateway is typed "normal" and has no condition.
            result.Connections.Add(connectionToGateway);

            // Create connections from gateway to each outcome's target step
            foreach (var outcome in validOutcomes)
            {
                // Each outgoing edge is typed "conditional" and uses the outcome label as its
                // condition. validOutcomes holds the raw items, so the target ID is normalized
                // again here.
                var connectionFromGateway = new ProcessConnectionDto
                {
                    Id = Guid.NewGuid().ToString(),
                    FromStepId = gatewayNodeId,
                    ToStepId = NormalizeStepId(outcome.ToStepId),
                    Condition = outcome.Label ?? string.Empty,
                    Type = "conditional"
                };
                result.Connections.Add(connectionFromGateway);
            }
        }

        return result;
    }

    /// <summary>
    /// Нормализует ID шага: убирает скобки и пробелы
    /// </summary>
    private static string NormalizeStepId(string stepId)
    {
        // Null or empty input is returned unchanged; callers pass string.Empty in place of null.
        if (string.IsNullOrEmpty(stepId))
            return stepId;

        // For example, " [abc] " is trimmed to "[abc]", then to "abc]", then to "abc". TrimStart
        // and TrimEnd remove every leading '[' and trailing ']', so "[[abc]]" also becomes "abc",
        // while inner brackets stay.
        return stepId.Trim().TrimStart('[').TrimEnd(']').Trim();
    }

    /// <summary>
    /// Every branch, including null and unknown input, yields "gateway". The specific gateway kind
    /// survives only in the gateway_type property.
    /// </summary>
    private string MapGatewayTypeToStepType(string? gatewayType)
    {
        return gatewayType?.ToLower() switch
        {
            "exclusive" => "gateway",
            "parallel" => "gateway",
            "inclusive" => "gateway",
            _ => "gateway"
        };
    }

    /// <summary>
    /// Works in three passes. First it builds roles with validated responsibilities and picks one
    /// dominant role per element. Then it creates a pool node for each role entry, and finally it
    /// maps each element ID to the pool of its dominant role.
    /// </summary>
    private RolesExtractionResult ConvertToPoolsAndLanes(
        RolesAnalysisResponse? analysis,
        List<ProcessStepDto> steps,
        string subprocessName)
    {
        var result = new RolesExtractionResult();

        // A null or empty roles list returns the fresh result with no pools and no mapping built
        // here.
        if (analysis?.Roles == null || analysis.Roles.Count == 0)
            return result;

        // Build a set of valid step IDs for validation
        var validStepIds = new System.Collections.Generic.HashSet<string>(
            steps.Select(s => s.Id));

        // Build mapping: step_id -> (role_name, responsibility_priority)
        // Priority: responsible (3) > accountable (2) > consulted/informed (1)
        var stepToRolePriority = new Dictionary<string, string>();
        // Holds the priority of the role currently chosen for each step, under the same keys as
        // stepToRolePriority, so both dictionaries must always be updated together.
        var stepToRolePriorityValues = new Dictionary<string, int>();

        // First pass: collect all roles and their responsibilities
        foreach (var roleItem in analysis.Roles)
        {
            // Missing values fall back to "Unnamed Role" and "person", and confidence is cast to
            // float.
            var role = new ProcessRole
            {
                RoleName = roleItem.RoleName ?? "Unnamed Role",
                RoleType = roleItem.RoleType ?? "person",
                Synonyms = roleItem.Synonyms ?? new List<string>(),
                Confidence = (float)roleItem.Confidence
            };

            // Responsibilities with unknown step IDs are logged and dropped one by one. The role
            // itself is still added, even when all of its responsibilities are dropped.
            foreach (var responsibility in roleItem.Responsibilities ?? new List<RoleResponsibilityItem>())
            {
                var normalizedStepId = NormalizeStepId(responsibility.StepId ?? string.Empty);

                // Skip responsibilities with IDs not in the steps list
                if (!validStepIds.Contains(normalizedStepId))
                {
                    _logger.LogWarning(
                        "Role '{RoleName}' references non-existent step_id '{StepId}' in subprocess '{Name}', skipping responsibility",
                        roleItem.RoleName, normalizedStepId, subprocessName);
                    continue;
                }

                // The stored responsibility type is the model's raw string, or "responsible" when
                // it is null.
                role.Responsibilities.Add(new RoleResponsibility
                {
                    StepId = normalizedStepId,
                    ResponsibilityType = responsibility.ResponsibilityType ?? "responsible"
                });

                // Track role priority for each step
                var priority = (responsibility.ResponsibilityType?.ToLower() ?? "responsible") switch
                {
                    "responsible" => 3,
                    "accountable" => 2,
                    _ => 1
                };

                // The first role seen for a step claims it. A later role replaces it only with a
                // strictly higher priority, so on a tie the earlier role keeps the step. For
                // example, consulted (1), then responsible (3), then another responsible (3)
                // leaves the step with the first responsible role.
                if (!stepToRolePriority.ContainsKey(normalizedStepId))
                {
                    stepToRolePriority[normalizedStepId] = roleItem.RoleName ?? "Unnamed Role";
                    stepToRolePriorityValues[normalizedStepId] = priority;
                }
                else
                {
                    // Update only if new priority is higher
                    if (priority > stepToRolePriorityValues.GetValueOrDefault(normalizedStepId, 0))
                    {
                        stepToRolePriority[normalizedStepId] = roleItem.RoleName ?? "Unnamed Role";
                        stepToRolePriorityValues[normalizedStepId] = priority;
                    }
                }
            }

            // Roles keep the order of the reply; the pool nodes below follow the same order.
            result.Roles.Add(role);
        }

        // Create one pool per unique role
        var roleToPoolId = new Dictionary<string, Guid>();
        // This loop creates one pool for every role entry. It does not merge role entries that
        // share a name.
        foreach (var role in result.Roles)
        {
            var poolId = Guid.NewGuid();
            // If two roles share a name, the later pool ID overwrites the earlier one here. Steps
            // then map to the later pool, while both pool nodes stay in PoolNodes.
            roleToPoolId[role.RoleName] = poolId;

            // Pools use the type "horizontalRoad" and are marked with is_pool = true. The
            // description embeds the role name after a fixed Russian prefix.
            var poolDto = new ProcessStepDto
            {
                Id = poolId.ToString(),
                Name = role.RoleName,
                Description = $"Пул для роли: {role.RoleName}",
                Type = "horizontalRoad",
                Properties = new Dictionary<string, object>
                {
                    ["role_type"] = role.RoleType,
                    ["confidence"] = role.Confidence,
                    ["is_pool"] = true // Mark as pool, not lane
                }
            };

            result.PoolNodes.Add(poolDto);
        }

        // Create mapping from step ID to pool ID based on role assignments
        result.StepToPoolMapping = new Dictionary<string, Guid>();
        // In the roles phase this list holds steps plus events. Elements with no valid
        // responsibility get no entry in the mapping.
        foreach (var step in steps)
        {
            // Both dictionaries key on the same fallback name "Unnamed Role", so a role without a
            // name still resolves to its pool.
            if (stepToRolePriority.TryGetValue(step.Id, out var roleName) &&
                roleToPoolId.TryGetValue(roleName, out var poolId))
            {
                result.StepToPoolMapping[step.Id] = poolId;
            }
        }

        return result;
    }

    /// <summary>
    /// Creates one node per data item, and a directed connection for each of its operations whose
    /// step ID is non-empty after normalization.
    /// </summary>
    private DataExtractionResult ConvertToDataNodes(
        DataObjectsAnalysisResponse? analysis,
        List<ProcessStepDto> steps,
        string subprocessName)
    {
        // A null reply or a null list yields this empty result.
        var result = new DataExtractionResult();

        if (analysis?.DataObjects == null)
            return result;

        foreach (var dataObject in analysis.DataObjects)
        {
            // The node type is the model's data_type, or "dataObject" when it is missing.
            // related_step_ids is stored raw, without normalization.
            var dataNodeDto = new ProcessStepDto
            {
                Id = Guid.NewGuid().ToString(),
                Name = dataObject.Name ?? "Unnamed Data",
                Description = dataObject.Description ?? string.Empty,
                Type = dataObject.DataType ?? "dataObject",
                Properties = new Dictionary<string, object>
                {
                    ["confidence"] = (float)dataObject.Confidence,
                    ["fragment_ids"] = dataObject.FragmentIds ?? new List<string>(),
                    ["related_step_ids"] = dataObject.RelatedStepIds ?? new List<string>()
                }
            };

            // The comparison is exact and case-sensitive, matching the values allowed by the
            // schema enum.
            if (dataObject.DataType == "dataObject")
            {
                result.DataObjectNodes.Add(dataNodeDto);
            }
            else if (dataObject.DataType == "dataStorage")
            {
                result.DataStorageNodes.Add(dataNodeDto);
            }

            // Create connections for each operation
            foreach (var operation in dataObject.Operations ?? new List<DataOperation>())
            {
                var normalizedStepId = NormalizeStepId(operation.StepId ?? string.Empty);

                // A connection is created for any non-empty normalized ID. Step IDs are not
                // compared with the steps list here.
                if (!string.IsNullOrEmpty(normalizedStepId))
                {
                    // "input" gives the connection type inputData; any other operation value gives
                    // outputData.
                    var connection = new ProcessConnectionDto
                    {
                        Id = Guid.NewGuid().ToString(),
                        Type = operation.OperationType == "input" ? "inputData" : "outputData"
                    };

                    // Input edges run from the data node to the step, as data read by the step.
                    // For example, an input for step S with node D gives D→S, and an output gives
                    // S→D.
                    if (operation.OperationType == "input")
                    {
                        connection.FromStepId = dataNodeDto.Id;
                        connection.ToStepId = normalizedStepId;
                    }
                    else
                    {
                        connection.FromStepId = normalizedStepId;
                        connection.ToStepId = dataNodeDto.Id;
                    }

                    result.DataConnections.Add(connection);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Creates one node per business object and links it by "association" edges to each of its
    /// related steps.
    /// </summary>
    private BusinessObjectExtractionResult ConvertToBusinessObjectNodes(
        BusinessObjectsAnalysisResponse? analysis,
        List<ProcessStepDto> steps,
        string subprocessName)
    {
        var result = new BusinessObjectExtractionResult();

        // A null reply or a null list yields this empty result.
        if (analysis?.BusinessObjects == null)
            return result;

        foreach (var businessObject in analysis.BusinessObjects)
        {
            // The node type keeps the model's object_type spelling, or "entity" when it is
            // missing. A missing interaction type is stored as "uses", which matches the edge
            // direction chosen below.
            var businessNodeDto = new ProcessStepDto
            {
                Id = Guid.NewGuid().ToString(),
                Name = businessObject.Name ?? "Unnamed Business Object",
                Description = businessObject.Description ?? string.Empty,
                Type = businessObject.ObjectType ?? "entity",
                Properties = new Dictionary<string, object>
                {
                    ["confidence"] = (float)businessObject.Confidence,
                    ["fragment_ids"] = businessObject.FragmentIds ?? new List<string>(),
                    ["related_step_ids"] = businessObject.RelatedStepIds ?? new List<string>(),
                    ["interaction_type"] = businessObject.InteractionType ?? "uses"
                }
            };

            // Add to appropriate list based on object type
            var objectTypeLower = businessObject.ObjectType?.ToLower();
            // List choice ignores case, so "Product" lands in ProductNodes even though the node's
            // Type keeps the original casing.
            switch (objectTypeLower)
            {
                case "product":
                    result.ProductNodes.Add(businessNodeDto);
                    break;
                case "risk":
                    result.RiskNodes.Add(businessNodeDto);
                    break;
                case "entity":
                    result.EntityNodes.Add(businessNodeDto);
                    break;
                case "cluster":
                    result.ClusterNodes.Add(businessNodeDto);
                    break;
                default:
                    result.EntityNodes.Add(businessNodeDto); // Default to entity
                    break;
            }

            // Create connections for each interaction
            foreach (var relatedStepId in businessObject.RelatedStepIds ?? new List<string>())
            {
                var normalizedStepId = NormalizeStepId(relatedStepId ?? string.Empty);

                if (!string.IsNullOrEmpty(normalizedStepId))
                {
                    var connection = new ProcessConnectionDto
                    {
                        Id = Guid.NewGuid().ToString(),
                        Type = "association"
                    };

                    // creates, modifies and manages draw the edge from the step to the object.
                    // uses and any other value draw it from the object to the step. For example, a
                    // risk managed at step S with node R gives S→R.
                    switch (businessObject.InteractionType?.ToLower())
                    {
                        case "creates":
                            connection.FromStepId = normalizedStepId;
                            connection.ToStepId = businessNodeDto.Id;
                            break;
                        case "uses":
                            connection.FromStepId = businessNodeDto.Id;
                            connection.ToStepId = normalizedStepId;
                            break;
                        case "modifies":
                            connection.FromStepId = normalizedStepId;
                            connection.ToStepId = businessNodeDto.Id;
                            break;
                        case "manages":
                            connection.FromStepId = normalizedStepId;
                            connection.ToStepId = businessNodeDto.Id;
                            break;
                        default:
                            connection.FromStepId = businessNodeDto.Id;
                            connection.ToStepId = normalizedStepId;
                            break;
                    }

                    result.BusinessObjectConnections.Add(connection);
                }
            }
        }

        return result;
    }
}
