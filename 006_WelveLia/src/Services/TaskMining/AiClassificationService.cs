/*
 * Sends task-recorder data to an LLM service as structured-output requests and turns the replies
 * into results. ClassifyLog runs as a Hangfire job that QueueClassification enqueues. It loads a
 * log's events and asks ClassifyEventsOnActions to group them into named actions. It then creates
 * one project action per group through the log service and flags the log as marked.
 * GetProgramsDescription and ClassifyPrograms send program names in batches of 50 and concatenate
 * the batch results, and ClassifyPrograms also pushes percentage progress over SignalR.
 * ClassifyActionsAndProcess asks for one description per action plus one for the whole process,
 * and every request pairs a JSON prompt with a JSON schema built from anonymous objects.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.AI.Services;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining;

using Domain.TaskRecorder.Entities;
using GPT.Core.Models;
using Newtonsoft.Json;
using WelveLia.ViewModels.TaskRecorder;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The database context lives for the instance, so ClassifyLog's entity changes and its final
/// SaveChangesAsync go through the same context. The log service is resolved from serviceProvider
/// at the point of use, not taken through the constructor.
/// </summary>
public class AiClassificationService(ILLMService llmService, SignalRService signalRService,
    IBackgroundJobClient backgroundJobClient, PSDatabaseContext db, IServiceProvider serviceProvider) : IAiClassificationService
{
    public Task QueueClassification(TaskRecorderProjectLog log, Guid jobId)
    {
        // Only the log id is captured in the job expression, so the job reloads the log from the
        // database when it runs on the "task-mining" queue.
        backgroundJobClient.Enqueue<IAiClassificationService>("task-mining", x => x.ClassifyLog(log.Id, CancellationToken.None));
        // Enqueueing is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    public async Task ClassifyLog(Guid logId, CancellationToken cancellationToken)
    {
        // FirstAsync throws if no log has this id. LogEvents is included because both the prompt
        // and the mapping of returned ids back to entities read it.
        var log = await db.TaskRecorderProjectLogs.Include(x => x.LogEvents).FirstAsync(x => x.Id == logId, cancellationToken);
        // Names of actions already defined in the same project are sent so the prompt can ask the
        // model to reuse a matching name.
        var actions = await db.TaskRecorderProjectActions.Where(x => x.ProjectId == log.TaskRecordProjectId)
            .Select(x => x.Name).ToListAsync(cancellationToken);
        // Events go to the model in time order and are identified by EventId, which is the id the
        // model returns in EventsIds.
        var events = log.LogEvents.OrderBy(x => x.EventTime)
            .Select(x => new UserEventDto(x.EventId, x.Type, x.ProcessName, x.TargetName, x.Info)).ToList();
        foreach (var action in await ClassifyEventsOnActions(events, actions, cancellationToken))
        {
            // each action is marked on its events' span, as a markup save marks it
            var actionEvents = log.LogEvents.Where(x => action.EventsIds?.Contains(x.EventId) == true).OrderBy(x => x.EventTime).ToList();
            // A group whose ids match no event of this log is dropped, since it would have no
            // start or end event.
            if (actionEvents.Count == 0) continue;
            // Start and end are the entity Ids of the earliest and latest matched events by
            // EventTime. For example, EventsIds [6,4,5] still spans from event 4 to event 6 if
            // that is their time order. A missing OptionalParams becomes an empty list, and
            // OptionalEventsIds map to entity Ids the same way.
            await serviceProvider.GetRequiredService<ITaskRecorderProjectLogService>().CreateProjectAction(new CreateProjectActionModel
            {
                TaskRecordProjectLogId = log.Id, Name = action.Name, StartTaskEventId = actionEvents[0].Id, EndTaskEventId = actionEvents[^1].Id,
                OptionalParams = action.OptionalParams ?? [],
                OptionalEvents = log.LogEvents.Where(x => action.OptionalEventsIds?.Contains(x.EventId) == true).Select(x => x.Id).ToList()
            });
        }
        // The log is flagged even when the model returned no groups or every group was dropped.
        log.ActionsMarked = true;
        log.ActionsMarkedDateTime = DateTime.UtcNow;
        // Persists the flag and its UTC time; this is the only save made directly in this method.
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Sends the events and known action names as one compact JSON prompt and returns the model's
    /// groups, or an empty list when the reply or its Results is null.
    /// </summary>
    public async Task<List<UserActionDto>> ClassifyEventsOnActions(List<UserEventDto> userEvents,
        List<string> existsActions, CancellationToken cancellationToken)
    {
        var inputData = new
        {
            userEvents,
            existsActions
        };

        // Reply schema: an object with a results array whose items carry a Name, EventsIds as
        // integers and OptionalParams as strings.
        var jsonSchema = new
        {
            type = "object",
            properties = new
            {
                results = new
                {
                    type = "array",
                    items = new
                    {
                        type = "object",
                        additionalProperties = false,
                        properties = new
                        {
                            Name = new { type = "string" },
                            EventsIds = new { type = "array", items = new { type = "integer" } },
                            OptionalParams = new { type = "array", items = new { type = "string" } }
                        }
                    },
                    required = new[] { "Name", "EventsIds", "OptionalParams" }
                }
            }
        };

        // The whole request, including the instructions as SystemContext, the schema under
        // response_format and an empty image, is serialized into the prompt string, while the
        // separate system prompt argument stays empty. The instructions ask for groups of
        // consecutive, non-overlapping ids sorted by their first id.
        var request = new
        {
            Prompt = JsonConvert.SerializeObject(inputData, Formatting.None),
            SystemContext = @"Ты — эксперт в квалификации действий пользователя на основе пользовательских событий в системе.
Твоя задача — проанализировать список событий пользователя и объединить их в логические действия содержащие несколько последовательных событий (например, 'Заполнение заявки', 'Составление письма').
При создании действия проанализируй список уже существующих, и если такое действие уже есть используй его, если нет похожего - создай новое.
Если в событии содержатся параметры, например №, добавь как параметр в список OptionalParams.
Если встречаешь строку, которая:
- Содержит ровно 64 символа
- Состоит только из цифр 0-9 и букв a-f (шестнадцатеричный формат)
- Выглядит как: a40d848fef41a4a5232187c6f23c2ca8a6cf03e94617076ffb951b0cecae68fd

То добавь эту строку ЦЕЛИКОМ как текст (string) в список OptionalParams, не разбивая на части и не
извлекая числовые значения.

### Жёсткие требования к группировке:
1. **Непрерывность идентификаторов**:
   - Каждое действие должно состоять ИСКЛЮЧИТЕЛЬНО из последовательных идентификаторов (ID), идущих подряд без пропусков.
   - Пример допустимо: [1,2,3] или [4,5,6,7]
   - Пример НЕДОПУСТИМО: [1,2,4] (пропущен 3), [3,5] (нарушена последовательность)

2. **Непересекаемость**:
   - Группы действий НЕ ДОЛЖНЫ пересекаться по ID.
   - Каждый ID принадлежит ровно одному действию.

3. **Сортировка действий**:
   - Действия в выходном массиве должны быть упорядочены по возрастанию первого ID в группе.",
            Options = new Dictionary<string, object> { { "response_format", jsonSchema } },
            ImageData = new byte[0]
        };

        // The schema also goes to the service as its own JSON string, serialized with
        // System.Text.Json, while the request itself uses Newtonsoft.
        var jsonSchemaResponse = System.Text.Json.JsonSerializer.Serialize(jsonSchema);
        var response = await llmService.CompleteStructured<ClassificationResult<UserActionDto>>(
            JsonConvert.SerializeObject(request),
            "",
            jsonSchemaResponse,
            cancellationToken: cancellationToken);

        return response?.Results ?? new List<UserActionDto>();
    }

    /// <summary>
    /// Describes programs 50 per call. For example, 120 names make three calls covering 0–49, 50–99
    /// and 100–119, and an empty list makes no call and returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ProjectSystemDto>> GetProgramsDescription(
        List<string> programs,
        CancellationToken cancellationToken = default)
    {
        var allResults = new List<ProjectSystemDto>();

        for (var i = 0; i < programs.Count; i += 50)
        {
            var batch = programs.Skip(i).Take(50).ToList();

            // Create input with indexes to preserve order
            var indexedPrograms = batch.Select((p, idx) => new { Index = idx, ProcessName = p }).ToList();

            // Index restarts at 0 in every batch, so it identifies a program only within its
            // batch. The prompt states the batch size so the model returns one entry per input.
            var userPrompt = $@"Необходимо описать назначение КАЖДОЙ программы/системы из списка ниже.

КРИТИЧЕСКИ ВАЖНО:
- Входной список содержит {batch.Count} программ
- Выходной список ОБЯЗАН содержать РОВНО {batch.Count} программ
- НЕ ПРОПУСКАЙ ни одну программу
- Обработай все программы от Index 0 до Index {batch.Count - 1}

Список программ для описания:
{JsonConvert.SerializeObject(indexedPrograms, Formatting.Indented)}

Для КАЖДОЙ программы определи: Description (Описание) - краткое описание назначения программы/системы (не больше 1 предложения)";

            // minItems and maxItems both equal the batch size, so a reply that follows the schema
            // has exactly one entry per program in the batch.
            var jsonSchema = new
            {
                type = "object",
                properties = new
                {
                    results = new
                    {
                        type = "array",
                        minItems = batch.Count,
                        maxItems = batch.Count,
                        items = new
                        {
                            type = "object",
                            additionalProperties = false,
                            properties = new
                            {
                                Index = new { type = "integer" },
                                ProcessName = new { type = "string" },
                                Description = new { type = "string" },
                            }
                        },
                        required = new[] { "Index", "ProcessName", "Description" }
                    }
                },
                required = new[] { "results" }
            };

            // CultureInfo.CurrentCulture formats as its culture name, so the requested reply
            // language follows the culture of the thread running this call.
            var systemPrompt = $@"Ты - эксперт по классификации программного обеспечения.
Твоя задача - классифицировать КАЖДУЮ программу/систему из предоставленного списка и представить её краткое описание (назначение).

ОБЯЗАТЕЛЬНЫЕ ПРАВИЛА:
1. Количество программ на выходе = количеству программ на входе (СТРОГО)
2. Каждая программа из входного списка должна присутствовать в выходном списке
4. Не объединяй, не группируй и не пропускай программы
Язык ответа: {CultureInfo.CurrentCulture}";

            // Here the system prompt goes through the service's own argument, and only the user
            // prompt, schema and empty image are serialized into the request.
            var req = JsonConvert.SerializeObject(new
            {
                Prompt = userPrompt,
                Options = new Dictionary<string, object> { { "response_format", jsonSchema } },
                ImageData = new byte[0]
            });
            var jsonSchemaResponse = System.Text.Json.JsonSerializer.Serialize(jsonSchema);

            var response = await llmService.CompleteStructured<ClassificationResult<ProjectSystemDto>>(
                req,
                systemPrompt,
                jsonSchemaResponse,
                cancellationToken: cancellationToken);

            // A batch whose reply is null adds nothing and is not retried, so the result can hold
            // fewer entries than programs.
            if (response?.Results != null)
            {
                allResults.AddRange(response.Results);
            }
        }

        return allResults;
    }

    /// <summary>
    /// Gets one description per action and one for the whole process in a single call. Each action
    /// is sent as its Guid with the TargetName, Info and ProcessName of its events in the given
    /// order. The reply is returned as is and may be null.
    /// </summary>
    public async Task<ClassificationProcessResult> ClassifyActionsAndProcess(
        Dictionary<Guid, IOrderedEnumerable<TaskRecorderProjectLogEvent>> actions,
        CancellationToken cancellationToken = default)
    {
        // The event projections are lazy and are enumerated only when JsonConvert serializes the
        // prompt below.
        var inputData = new
        {
            actions = actions.Select(x => new
            {
                ActionId = x.Key,
                Events = x.Value.Select(e => new
                {
                    e.TargetName,
                    e.Info,
                    e.ProcessName
                })
            })
        };

        // ActionId is typed as a string because the Guid keys serialize as strings, and the prompt
        // asks the model to copy them unchanged.
        var jsonSchema = new
        {
            type = "object",
            properties = new
            {
                ProcessDescription = new { type = "string" },
                Actions = new
                {
                    type = "array",
                    items = new
                    {
                        type = "object",
                        additionalProperties = false,
                        properties = new
                        {
                            ActionId = new { type = "string" },
                            ActionDescription = new { type = "string" },
                        }
                    },
                    required = new[] { "ActionId", "ActionDescription" }
                },
            }
        };

        var userPrompt = @"Ты — эксперт в квалификации действий пользователя на основе пользовательских событий в системе.
Твоя задача — проанализировать список событий пользователя в действии и дать краткое описание 
каждого действия Description (1-3 предложений). ActionId должен в точности совпадать с входными данными (копируй без изменений).
А также дать (один раз) описание процесса (ProcessDescription) который выполняет пользователь целиком (3-5 предложений).

ОБЯЗАТЕЛЬНЫЕ ПРАВИЛА:
1. Количество действий на выходе = количеству действий на входе (СТРОГО)
2. Каждое действие из входного списка должно присутствовать в выходном списке
4. Не объединяй, не группируй и не пропускай действия.
Язык ответа: " + CultureInfo.CurrentCulture + @";";

        // Uses the same envelope as ClassifyEventsOnActions: the instructions travel as
        // SystemContext inside the serialized prompt, and the input JSON is indented here.
        var request = new
        {
            Prompt = JsonConvert.SerializeObject(inputData, Formatting.Indented),
            SystemContext = userPrompt,
            Options = new Dictionary<string, object> { { "response_format", jsonSchema } },
            ImageData = new byte[0]
        };

        var jsonSchemaResponse = System.Text.Json.JsonSerializer.Serialize(jsonSchema);
        var response = await llmService.CompleteStructured<ClassificationProcessResult>(
            JsonConvert.SerializeObject(request),
            "",
            jsonSchemaResponse,
            cancellationToken: cancellationToken);

        return response;
    }

    /// <summary>
    /// Classifies programs 50 per call, each entry carrying its ProcessName and department, and
    /// appends the batch results in batch order. The same process name under different departments
    /// stays as separate entries.
    /// </summary>
    public async Task<IReadOnlyList<ClassifiedProgramDto>> ClassifyPrograms(IReadOnlyList<ProgramFromEvents> programs,
        CancellationToken cancellationToken)
    {
        var allResults = new List<ClassifiedProgramDto>();
        // Ceiling gives the batch count used for progress: 120 programs make 3 batches and 100
        // make 2. With no programs the loop never runs, so this count is never divided by.
        var totalBatches = (int)Math.Ceiling(programs.Count / 50.0);

        for (var i = 0; i < programs.Count; i += 50)
        {
            var batch = programs.Skip(i).Take(50).ToList();
            // One-based batch number, for example i = 100 gives batch 3.
            var currentBatch = (i / 50) + 1;

            // Create input with indexes to preserve order
            var indexedPrograms = batch.Select((p, idx) => new { Index = idx, p.ProcessName, p.DepartmentId, p.Department }).ToList();

            var userPrompt = $@"Необходимо классифицировать КАЖДУЮ программу из списка ниже.

КРИТИЧЕСКИ ВАЖНО:
- Входной список содержит {batch.Count} программ
- Выходной список ОБЯЗАН содержать РОВНО {batch.Count} программ
- НЕ ПРОПУСКАЙ ни одну программу
- Обработай все программы от Index 0 до Index {batch.Count - 1}

Список программ для классификации:
{JsonConvert.SerializeObject(indexedPrograms, Formatting.Indented)}

Для КАЖДОЙ программы определи:
1. Category (Категория) - к какой категории относится программа (например: Браузер, Офисные приложения, Мессенджеры, Специализированное ПО, Системные утилиты и т.д.)
2. Name (Название) - понятное человеку название программы на русском языке
3. Description (Описание) - краткое описание назначения программы (не больше 1 предложения)
4. IsProductive (Продуктивная) - true если программа используется для рабочих задач данного департамента, false если нет
5. ProgramsSearchOption (1 - если ProcessName это url или домен, в другом случае 0)

ВАЖНО: ProcessName и Department должны ТОЧНО совпадать с входными данными (копируй их без изменений).";

            // The item properties mirror the fields of ClassifiedProgramDto, and the array size is
            // fixed to the batch size as in GetProgramsDescription.
            var jsonSchema = new
            {
                type = "object",
                properties = new
                {
                    results = new
                    {
                        type = "array",
                        minItems = batch.Count,
                        maxItems = batch.Count,
                        items = new
                        {
                            type = "object",
                            additionalProperties = false,
                            properties = new
                            {
                                Index = new { type = "integer" },
                                ProcessName = new { type = "string" },
                                DepartmentId = new { type = "string" },
                                Department = new { type = "string" },
                                Category = new { type = "string" },
                                Name = new { type = "string" },
                                Description = new { type = "string" },
                                IsProductive = new { type = "boolean" },
                                ProgramSearchOption = new { type = "integer"}
                            }
                        },
                        required = new[] { "Index", "ProcessName", "Department", "Category", "Name", "Description", "IsProductive", "ProgramSearchOption" }
                    }
                },
                required = new[] { "results" }
            };

            // A const string, since unlike the user prompt it has no interpolated values.
            const string systemPrompt = @"Ты - эксперт по классификации программного обеспечения.
Твоя задача - классифицировать КАЖДУЮ программу из предоставленного списка.

ОБЯЗАТЕЛЬНЫЕ ПРАВИЛА:
1. Количество программ на выходе = количеству программ на входе (СТРОГО)
2. Каждая программа из входного списка должна присутствовать в выходном списке
3. Сохраняй Index, ProcessName и Department ТОЧНО как во входных данных
4. Не объединяй, не группируй и не пропускай программы
5. Если программа встречается несколько раз с разными департаментами - это разные записи, классифицируй каждую отдельно";

            var req = JsonConvert.SerializeObject(new
            {
                Prompt = userPrompt,
                Options = new Dictionary<string, object> { { "response_format", jsonSchema } },
                ImageData = new byte[0]
            });
            var jsonSchemaResponse = System.Text.Json.JsonSerializer.Serialize(jsonSchema);

            var response = await llmService.CompleteStructured<ClassificationResult<ClassifiedProgramDto>>(
                req,
                systemPrompt,
                jsonSchemaResponse,
                cancellationToken: cancellationToken);

            // A null reply adds nothing, but progress is still reported for that batch below.
            if (response?.Results != null)
            {
                allResults.AddRange(response.Results);
            }

            // With 3 batches progress reads 33, 67 and 100; the last batch always reports 100
            // because currentBatch then equals totalBatches.
            var progress = (int)Math.Round((double)currentBatch / totalBatches * 100);
            await signalRService.ProgramClassificationProgressEvent(progress, cancellationToken);
        }

        return allResults;
    }
}

/// <summary>
/// Generic envelope for replies whose schema holds a results array; the batch methods and
/// ClassifyEventsOnActions read Results from it.
/// </summary>
internal record ClassificationResult<T>(
    List<T> Results);
