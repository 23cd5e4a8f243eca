/*
 * Runs a queued clustering job. It moves the job's status to Processing, loads the requested
 * process maps from the cache, and asks the language model for a cluster hierarchy under a strict
 * JSON schema. It then converts the reply into DTOs, caches the result for 24 hours and marks the
 * job completed. Along the way it pushes progress at 10, 30, 60, 80 and 100 percent, and then
 * either completion or failure, over SignalR to a per-job group. The status record and the cached
 * maps are only read and updated here; whatever queues the job must already have written them.
 */
using WelveLia.Application.DTOs;
using System.Text;
using System.Text.Json;
using Hangfire;
using Microsoft.AspNetCore.SignalR;
using WelveLia.AI.Services;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Common;
using WelveLia.Hubs;

namespace WelveLia.Services.AiWizard;

/// <inheritdoc />
[Queue("ai-processing")]
public class ProcessClusteringService : IProcessClusteringService
{
    private readonly ILogger<ProcessClusteringService> _logger;
    private readonly IHubContext<ActionHub> _hubContext;
    private readonly ILLMService _llmService;
    private readonly IProcessingStatusManager _statusManager;
    /// <summary>
    /// Holds both the input process maps and the output clustering result, under keys prefixed with
    /// ai_wizard:.
    /// </summary>
    private readonly ICacheService _cacheService;

    public ProcessClusteringService(
        ILogger<ProcessClusteringService> logger,
        IHubContext<ActionHub> hubContext,
        ILLMService llmService,
        IProcessingStatusManager statusManager,
        ICacheService cacheService)
    {
        _logger = logger;
        _hubContext = hubContext;
        _llmService = llmService;
        _statusManager = statusManager;
        _cacheService = cacheService;
    }

    /// <inheritdoc />
    public async Task ClusterProcessMapsAsync(ClusteringJobDto job, CancellationToken ct)
    {
        _logger.LogInformation("Starting process clustering for job {JobId} with {MapCount} process maps",
            job.JobId, job.ProcessMapIds.Count);

        try
        {
            // Обновить статус на Processing
            var status = await _statusManager.GetStatusAsync(job.JobId, ct);
            // If no status record exists, the Processing update is skipped and the job still runs.
            if (status != null)
            {
                status.Status = ProcessingStatus.Processing;
                await _statusManager.SetStatusAsync(job.JobId, status, ct);
            }

            // Добавить небольшую задержку для анимации прогресса
            await Task.Delay(1000, ct);
            // The one-second pause before the first notice honours the token, so a cancellation
            // here goes straight to the cancellation branch.
            await NotifyProgress(job.JobId, "Начинаем анализ карт процессов...", 10, ct);

            // Загрузить карты процессов из кеша
            var processMaps = new List<ProcessMapDto>();
            
            // Maps load one at a time. A map missing from the cache, or failing to load, is logged
            // and skipped, so the job carries on with whichever maps did load. A duplicate ID in
            // the job list loads and adds the same map twice.
            foreach (var mapId in job.ProcessMapIds)
            {
                try
                {
                    // A map stored under any key other than ai_wizard:process_map:{id} counts as
                    // not found.
                    var mapCacheKey = $"ai_wizard:process_map:{mapId}";
                    var cachedMap = await _cacheService.GetAsync<ProcessMapDto>(mapCacheKey, ct);
                    
                    if (cachedMap != null)
                    {
                        processMaps.Add(cachedMap);
                        _logger.LogDebug("Loaded process map {MapId} from cache: {MapName}", mapId, cachedMap.Name);
                    }
                    else
                    {
                        _logger.LogWarning("Process map {MapId} not found in cache", mapId);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error loading process map {MapId} from cache", mapId);
                }
            }

            _logger.LogInformation("Loaded {LoadedCount} out of {RequestedCount} process maps from cache", 
                processMaps.Count, job.ProcessMapIds.Count);

            // With nothing to cluster, the model is not called. The job is marked completed with
            // an empty processing result, and clients get a placeholder root with confidence 1 and
            // zero clusters. Nothing is written to the result cache in this branch.
            if (processMaps.Count == 0)
            {
                _logger.LogWarning("No process maps found for clustering job {JobId}", job.JobId);
                
                var emptyResult = new ClusteringResultDto
                {
                    JobId = job.JobId,
                    RootNode = new ClusterNodeDto
                    {
                        Id = "root",
                        Name = "Все процессы",
                        Description = "Корневой узел (процессы не найдены)",
                        ProcessMapIds = new List<string>(),
                        Children = new List<ClusterNodeDto>(),
                        Confidence = 1.0f
                    },
                    TotalClusters = 0,
                    ProcessedMapsCount = 0
                };

                await _statusManager.MarkAsCompletedAsync(job.JobId, new ProcessingResultDto
                {
                    JobId = job.JobId,
                    ProcessMaps = new List<ProcessMapDto>(),
                    DocumentFragments = new List<DocumentFragmentDto>()
                }, ct);
                await NotifyCompleted(job.JobId, emptyResult, ct);
                return;
            }

            // Подготовить промпт для кластеризации
            var prompt = BuildClusteringPrompt(processMaps);

            // The prompt lists only the maps that loaded, so IDs missing from the cache never
            // reach the model.
            await NotifyProgress(job.JobId, "Анализируем семантическое сходство процессов...", 30, ct);

            // Получить JSON схему для структурированного ответа
            var jsonSchema = JsonSerializer.Serialize(BuildClusteringJsonSchema());

            // Вызвать LLM для кластеризации
            var clusteringResponse = await _llmService.CompleteStructured<ClusteringLlmResponse>(
                prompt: prompt,
                schema: jsonSchema,
                cancellationToken: ct);

            // A null reply or a reply without a root is handled by the conversion below, where it
            // becomes a placeholder rather than failing the job.
            await NotifyProgress(job.JobId, "Формируем иерархическую структуру...", 60, ct);

            // Преобразовать результат в DTO
            var clusteringResult = ConvertToClusteringResult(clusteringResponse, job.JobId, processMaps.Count);
            
            // ProcessedMapsCount in the result is the number of maps that loaded, not the number
            // the job requested.
            await NotifyProgress(job.JobId, "Сохраняем результаты кластеризации...", 80, ct);

            // Сохранить результаты в кеш
            var cacheKey = $"ai_wizard:clustering_result:{job.JobId}";
            // The result is cached before completion is signalled, so a client reacting to the
            // completion event can already read it under ai_wizard:clustering_result:{jobId}.
            await _cacheService.SetAsync(cacheKey, clusteringResult, TimeSpan.FromHours(24), ct);

            await NotifyProgress(job.JobId, "Кластеризация завершена!", 100, ct);

            // Отметить как завершенную
            var processingResult = new ProcessingResultDto
            {
                JobId = job.JobId,
                ProcessMaps = new List<ProcessMapDto>(), // Пустой для кластеризации
                DocumentFragments = new List<DocumentFragmentDto>()
            };

            // The status record gets an empty ProcessingResultDto. The clustering tree itself
            // reaches clients only through the cache and the ClusteringCompleted message.
            await _statusManager.MarkAsCompletedAsync(job.JobId, processingResult, ct);
            await NotifyCompleted(job.JobId, clusteringResult, ct);

            _logger.LogInformation("Process clustering completed for job {JobId}", job.JobId);
        }
        catch (OperationCanceledException)
        {
            // These calls use CancellationToken.None because the job's token is already cancelled
            // and would abort them too. The exception is not rethrown, so the job ends without an
            // error.
            _logger.LogWarning("Process clustering was cancelled for job {JobId}", job.JobId);
            await _statusManager.MarkAsCancelledAsync(job.JobId, CancellationToken.None);
            await NotifyFailed(job.JobId, "Кластеризация была отменена", CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Other errors mark the job failed and notify clients, then rethrow so the job runner
            // records the failure. These calls still pass the job token, and an exception thrown
            // by either of them propagates in place of the original one.
            _logger.LogError(ex, "Error during process clustering for job {JobId}", job.JobId);
            await _statusManager.MarkAsFailedAsync(job.JobId, $"Ошибка при кластеризации: {ex.Message}", ct);
            await NotifyFailed(job.JobId, $"Ошибка при кластеризации: {ex.Message}", ct);
            throw;
        }
    }

    /// <summary>
    /// Построить промпт для кластеризации процессов
    /// </summary>
    private string BuildClusteringPrompt(List<ProcessMapDto> processMaps)
    {
        // Each map contributes an ID line and a name line, a description line only when the
        // description has non-whitespace text, and a blank separator. A map with a description
        // therefore adds four lines, and one without adds three. The requirements block asks the
        // model to repeat those IDs verbatim, because the returned process_map_ids are passed on
        // unchanged.
        var promptBuilder = new StringBuilder();
        
        promptBuilder.AppendLine("Ты - эксперт по анализу и кластеризации бизнес-процессов.");
        promptBuilder.AppendLine();
        promptBuilder.AppendLine("Проанализируй следующие бизнес-процессы и создай иерархическую структуру кластеров на основе семантического сходства.");
        promptBuilder.AppendLine("Сгруппируй похожие процессы в категории и подкатегории.");
        promptBuilder.AppendLine();
        promptBuilder.AppendLine("Карты процессов:");
        promptBuilder.AppendLine();
        
        foreach (var map in processMaps)
        {
            promptBuilder.AppendLine($"ID: {map.Id}");
            promptBuilder.AppendLine($"Название: {map.Name}");
            if (!string.IsNullOrWhiteSpace(map.Description))
            {
                promptBuilder.AppendLine($"Описание: {map.Description}");
            }
            promptBuilder.AppendLine();
        }

        promptBuilder.AppendLine("Требования:");
        promptBuilder.AppendLine("1. Создай корневой узел с названием категории верхнего уровня");
        promptBuilder.AppendLine("2. Организуй процессы в логические группы (кластеры)");
        promptBuilder.AppendLine("3. Каждый кластер должен иметь осмысленное название (3-6 слов)");
        promptBuilder.AppendLine("4. Опиши каждый кластер кратко (1-2 предложения)");
        promptBuilder.AppendLine("5. ID процессов указывай строго как в списке выше");
        promptBuilder.AppendLine("6. Уровень уверенности (confidence) от 0.0 до 1.0 для каждого кластера");
        promptBuilder.AppendLine("7. Можешь создавать вложенные кластеры (подкатегории)");

        return promptBuilder.ToString();
    }

    /// <summary>
    /// Преобразовать LLM ответ в результат кластеризации
    /// </summary>
    private ClusteringResultDto ConvertToClusteringResult(ClusteringLlmResponse llmResponse, string jobId, int totalProcessMaps)
    {
        // A null reply or a reply without a root yields a placeholder root with confidence 0 and
        // zero clusters. It still reports how many maps were sent.
        if (llmResponse?.RootNode == null)
        {
            _logger.LogWarning("LLM returned null response for clustering job {JobId}", jobId);
            return new ClusteringResultDto
            {
                JobId = jobId,
                RootNode = new ClusterNodeDto
                {
                    Id = "root",
                    Name = "Все процессы",
                    Description = "Корневой узел (кластеризация не удалась)",
                    ProcessMapIds = new List<string>(),
                    Children = new List<ClusterNodeDto>(),
                    Confidence = 0.0f
                },
                TotalClusters = 0,
                ProcessedMapsCount = totalProcessMaps
            };
        }

        // TotalClusters counts every node in the converted tree, including the root: a root with
        // two leaf children gives 3.
        var rootNode = ConvertClusterNode(llmResponse.RootNode);
        var totalClusters = CountClusters(rootNode);

        return new ClusteringResultDto
        {
            JobId = jobId,
            RootNode = rootNode,
            TotalClusters = totalClusters,
            ProcessedMapsCount = totalProcessMaps
        };
    }

    /// <summary>
    /// Преобразовать LLM узел в DTO узел
    /// </summary>
    private ClusterNodeDto ConvertClusterNode(ClusterNodeLlm llmNode)
    {
        // Converts depth-first down each Children list. The ?? fallbacks only act on explicit JSON
        // nulls, since the property initializers already cover absent keys; an empty-string Id is
        // kept rather than replaced by a GUID. Confidence is narrowed from double to float and is
        // not clamped to the 0–1 range.
        return new ClusterNodeDto
        {
            Id = llmNode.Id ?? Guid.NewGuid().ToString(),
            Name = llmNode.Name ?? "Без названия",
            Description = llmNode.Description ?? "",
            ProcessMapIds = llmNode.ProcessMapIds ?? new List<string>(),
            Children = llmNode.Children?.Select(ConvertClusterNode).ToList() ?? new List<ClusterNodeDto>(),
            Confidence = (float)llmNode.Confidence
        };
    }

    /// <summary>
    /// Подсчитать количество кластеров в дереве
    /// </summary>
    private int CountClusters(ClusterNodeDto node)
    {
        // Counts one for this node plus the size of each child's subtree. It relies on Children
        // being non-null, which ConvertClusterNode and the placeholder roots both ensure.
        var count = 1; // Текущий узел
        foreach (var child in node.Children)
        {
            count += CountClusters(child);
        }
        return count;
    }

    /// <summary>
    /// Построить JSON схему для структурированного ответа кластеризации
    /// </summary>
    private static object BuildClusteringJsonSchema()
    {
        // One node schema object serves both as the schema of root_node and as the cluster_node
        // definition. Children point back at that definition through $ref, which is how the schema
        // allows nesting to any depth. All six properties are required and extra properties are
        // rejected, matching the strict flag set below.
        var clusterNodeSchema = new Dictionary<string, object>
        {
            ["type"] = "object",
            ["properties"] = new Dictionary<string, object>
            {
                ["id"] = new Dictionary<string, object>
                {
                    ["type"] = "string",
                    ["description"] = "Уникальный идентификатор узла"
                },
                ["name"] = new Dictionary<string, object>
                {
                    ["type"] = "string",
                    ["description"] = "Название кластера/категории (3-6 слов)"
                },
                ["description"] = new Dictionary<string, object>
                {
                    ["type"] = "string",
                    ["description"] = "Описание кластера (1-2 предложения)"
                },
                ["process_map_ids"] = new Dictionary<string, object>
                {
                    ["type"] = "array",
                    ["description"] = "ID карт процессов, относящихся к этому узлу",
                    ["items"] = new Dictionary<string, object>
                    {
                        ["type"] = "string"
                    }
                },
                ["confidence"] = new Dictionary<string, object>
                {
                    ["type"] = "number",
                    ["description"] = "Уровень уверенности в кластеризации от 0.0 до 1.0",
                    ["minimum"] = 0.0,
                    ["maximum"] = 1.0
                },
                ["children"] = new Dictionary<string, object>
                {
                    ["type"] = "array",
                    ["description"] = "Дочерние узлы (подкатегории)",
                    ["items"] = new Dictionary<string, object>
                    {
                        ["$ref"] = "#/$defs/cluster_node"
                    }
                }
            },
            ["required"] = new[] { "id", "name", "description", "process_map_ids", "confidence", "children" },
            ["additionalProperties"] = false
        };

        // The property names here must match the JsonPropertyName attributes on
        // ClusteringLlmResponse and ClusterNodeLlm, or deserialization leaves those fields at
        // their defaults.
        return new Dictionary<string, object>
        {
            ["name"] = "process_clustering",
            ["strict"] = true,
            ["schema"] = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = new Dictionary<string, object>
                {
                    ["root_node"] = clusterNodeSchema
                },
                ["required"] = new[] { "root_node" },
                ["additionalProperties"] = false,
                ["$defs"] = new Dictionary<string, object>
                {
                    ["cluster_node"] = clusterNodeSchema
                }
            }
        };
    }

    /// <summary>
    /// Отправить уведомление о прогрессе
    /// </summary>
    private async Task NotifyProgress(string jobId, string message, int progress, CancellationToken ct)
    {
        // All three notifiers send to the same per-job group, so only clients joined to that job's
        // group receive these events. The event names and the anonymous-object field names are
        // what those clients read.
        var groupName = ActionHubConstants.GroupNames.AiWizardJobById(jobId);
        await _hubContext.Clients.Group(groupName)
            .SendAsync("ClusteringProgress", new
            {
                jobId,
                message,
                progress
            }, ct);

        _logger.LogDebug("Sent clustering progress to group {GroupName}: {Message} ({Progress}%)", 
            groupName, message, progress);
    }

    /// <summary>
    /// Отправить уведомление о завершении
    /// </summary>
    private async Task NotifyCompleted(string jobId, ClusteringResultDto result, CancellationToken ct)
    {
        // The whole result is sent, with TotalClusters and ProcessedMapsCount also repeated at the
        // top level of the message.
        var groupName = ActionHubConstants.GroupNames.AiWizardJobById(jobId);
        await _hubContext.Clients.Group(groupName)
            .SendAsync("ClusteringCompleted", new
            {
                jobId,
                result,
                totalClusters = result.TotalClusters,
                processedMapsCount = result.ProcessedMapsCount
            }, ct);

        _logger.LogInformation("Sent clustering completion to group {GroupName}", groupName);
    }

    /// <summary>
    /// Отправить уведомление о неудаче
    /// </summary>
    private async Task NotifyFailed(string jobId, string errorMessage, CancellationToken ct)
    {
        var groupName = ActionHubConstants.GroupNames.AiWizardJobById(jobId);
        await _hubContext.Clients.Group(groupName)
            .SendAsync("ClusteringFailed", new
            {
                jobId,
                error = errorMessage
            }, ct);

        // Logged at error level even when the job was cancelled, since the cancellation and error
        // paths both call this method.
        _logger.LogError("Sent clustering failure to group {GroupName}: {Error}", groupName, errorMessage);
    }
}
