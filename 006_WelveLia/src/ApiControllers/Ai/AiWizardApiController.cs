/*
 * Exposes the HTTP endpoints of an AI wizard that processes documents and clusters process maps
 * for the signed-in user. Long-running work is queued as Hangfire background jobs. Each job gets a
 * GUID string id, and its status is kept in the status manager under that id. The status
 * endpoints, the results endpoint and the cancel endpoint all read that record. Every per-job
 * endpoint compares the stored UserId with the caller's id. Cancelling deletes the Hangfire job,
 * marks the status cancelled and pushes a SignalR message to the job's group. Integration and
 * mapping-suggestion calls run synchronously through their services, and any thrown exception
 * becomes a 400 carrying the exception message.
 */
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Common;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.AiWizard;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// API для AI Wizard - обработка документов с помощью AI
/// </summary>
[ApiController]
[Route("api/v0/ai-wizard/[action]")]
[Tags("AI Wizard API")]
[Authorize]
[ProLicensedResource]
public class AiWizardApiController : ControllerBase
{
    /// <summary>
    /// Enqueues and deletes background jobs; the Hangfire id returned by Enqueue is stored on the
    /// status so cancellation can delete the job later.
    /// </summary>
    private readonly IBackgroundJobClient _backgroundJobClient;
    private readonly PSDatabaseContext _context;
    /// <summary>
    /// Single status store shared by every endpoint here, keyed by the GUID job id generated in the
    /// start methods.
    /// </summary>
    private readonly IProcessingStatusManager _statusManager;
    private readonly IAutoMapSuggestionService _autoMapSuggestionService;
    
    private readonly IAiWizardIntegrationService _integrationService;
    /// <summary>
    /// Used only to broadcast the cancellation message to a job's SignalR group.
    /// </summary>
    private readonly IHubContext<ActionHub> _hubContext;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public AiWizardApiController(
        IBackgroundJobClient backgroundJobClient,
        PSDatabaseContext context,
        IProcessingStatusManager statusManager,
        IAutoMapSuggestionService autoMapSuggestionService,
        IAiWizardIntegrationService integrationService,
        IHubContext<ActionHub> hubContext,
        IStringLocalizer<SharedResource> localizer)
    {
        _backgroundJobClient = backgroundJobClient;
        _context = context;
        _statusManager = statusManager;
        _autoMapSuggestionService = autoMapSuggestionService;
        _hubContext = hubContext;
        _integrationService = integrationService;
        _localizer = localizer;
    }

    /// <summary>
    /// Запустить обработку документов
    /// </summary>
    [HttpPost]
    [ActionName("start-processing")]
    public async Task<ActionResult<StartProcessingResponseDto>> StartProcessing(
        [FromBody] StartProcessingRequestDto request,
        CancellationToken ct)
    {
        // Проверяем, нет ли у пользователя уже активной задачи
        var currentUser = new UserDto(User);
        // Only one processing job per user is allowed; if one is active, the 400 response carries
        // its JobId so the client can keep tracking it instead of starting another.
        var activeJob = await _statusManager.GetActiveJobForUserAsync(currentUser.Id, ct);
        if (activeJob != null)
        {
            return BadRequest(new StartProcessingResponseDto
            {
                Success = false,
                Message = "У вас уже есть активная задача обработки. Дождитесь её завершения или отмените её.",
                JobId = activeJob.JobId
            });
        }

        // Создаем задачу для обработки
        var jobId = Guid.NewGuid().ToString();
        // This object and the options are arguments of the enqueued expression, so Hangfire
        // serializes them into the job rather than keeping a reference to the request.
        var processingJob = new ProcessingJobDto
        {
            JobId = jobId,
            FileIds = request.FileIds,
            UserId = currentUser.Id,
            SpaceName = request.SpaceName,
            CreatedAt = DateTime.UtcNow
        };

        // Сохраняем начальный статус
        var initialStatus = new ProcessingStatusDto
        {
            JobId = jobId,
            UserId = currentUser.Id,
            Status = ProcessingStatus.Queued,
            Progress = 0,
            StartedAt = DateTime.UtcNow,
            TotalFiles = request.FileIds.Count,
            ProcessedFiles = 0
        };

        // The Queued status is written before Enqueue, so a record for jobId exists before the
        // background job can run.
        await _statusManager.SetStatusAsync(jobId, initialStatus, ct);

        // Запускаем фоновую задачу
        var hangfireJobId = _backgroundJobClient.Enqueue<IDocumentProcessingService>(
            service => service.ProcessDocumentsAsync(processingJob, request.Options ?? new ProcessingOptionsDto(), ct));

        // The same status object is written a second time with HangfireJobId filled in; until this
        // write completes, a cancel finds no HangfireJobId and skips the Hangfire delete.
        initialStatus.HangfireJobId = hangfireJobId;
        await _statusManager.SetStatusAsync(jobId, initialStatus, ct);

        // EstimatedDurationMinutes comes from CalculateEstimatedDuration, e.g. 4 files give 12
        // minutes and 0 files give 2.
        var response = new StartProcessingResponseDto
        {
            JobId = jobId,
            Success = true,
            Message = "Обработка документов запущена",
            EstimatedDurationMinutes = CalculateEstimatedDuration(request.FileIds.Count),
            FileCount = request.FileIds.Count
        };

        return Ok(response);
    }

    /// <summary>
    /// Получить статус обработки
    /// </summary>
    [HttpGet]
    [ActionName("status")]
    public async Task<ActionResult<ProcessingStatusDto>> GetStatus(
        [FromQuery] string jobId,
        CancellationToken ct)
    {
        // An empty, null or whitespace-only id is rejected before any lookup.
        if (string.IsNullOrWhiteSpace(jobId))
            return BadRequest("Job ID is required");

        var currentUser = new UserDto(User);
        var status = await _statusManager.GetStatusAsync(jobId, ct);
        // A missing job and a job owned by another user both produce the same NotFound, so callers
        // cannot probe other users' job ids.
        if (status == null || status.UserId != currentUser.Id)
            return NotFound($"Статус задачи {jobId} не найден");

        return Ok(status);
    }

    /// <summary>
    /// Получить активную задачу обработки для текущего пользователя
    /// </summary>
    [HttpGet]
    [ActionName("active-job")]
    public async Task<ActionResult<ProcessingStatusDto?>> GetActiveJob(CancellationToken ct)
    {
        var currentUser = new UserDto(User);
        var activeJob = await _statusManager.GetActiveJobForUserAsync(currentUser.Id, ct);
        // When the user has no active job, null is passed to Ok; with the default output
        // formatters ASP.NET Core answers that with 204 No Content instead of a JSON body.
        return Ok(activeJob);
    }

    /// <summary>
    /// Получить результат обработки
    /// </summary>
    [HttpGet]
    [ActionName("results")]
    public async Task<ActionResult<ProcessingResultDto>> GetResults(
        [FromQuery] string jobId,
        CancellationToken ct)
    {
        // Any exception from the lookup is turned into a 400 whose text includes the exception
        // message.
        try
        {
            if (string.IsNullOrWhiteSpace(jobId))
                return BadRequest("Job ID is required");

            // Проверяем статус задачи
            var currentUser = new UserDto(User);
            var status = await _statusManager.GetStatusAsync(jobId, ct);
            if (status == null || status.UserId != currentUser.Id)
                return NotFound($"Задача {jobId} не найдена");

            // Results are served only for the Completed state; any other state, such as queued or
            // cancelled, gives 400 with the current status in the text.
            if (status.Status != ProcessingStatus.Completed)
                return BadRequest($"Задача {jobId} еще не завершена. Текущий статус: {status.Status}");

            // A job can be Completed yet have no Result, and that case is reported as 404 rather
            // than as an empty 200.
            if (status.Result == null)
                return NotFound($"Результаты для задачи {jobId} не найдены");

            return Ok(status.Result);
        }
        catch (Exception ex)
        {
            return BadRequest($"Ошибка при получении результатов: {ex.Message}");
        }
    }

    /// <summary>
    /// Отменить обработку
    /// </summary>
    [HttpPost]
    [ActionName("cancel")]
    public async Task<IActionResult> CancelProcessing(
        [FromBody] CancelProcessingRequest request,
        CancellationToken ct)
    {
        try
        {
            // This check uses IsNullOrEmpty, so a whitespace-only id passes here and ends in the
            // NotFound below.
            if (string.IsNullOrEmpty(request.JobId))
                return BadRequest("Job ID is required");

            var currentUser = new UserDto(User);
            var status = await _statusManager.GetStatusAsync(request.JobId, ct);
            if (status == null || status.UserId != currentUser.Id)
                return NotFound($"Задача {request.JobId} не найдена");

            // Отменяем задачу в Hangfire
            if (!string.IsNullOrEmpty(status.HangfireJobId))
            {
                // Order matters: the Hangfire job is deleted first, then the status is marked
                // cancelled, then subscribers are notified. An exception in any step goes to the
                // catch, so a 400 can come back after the status was already marked cancelled.
                _backgroundJobClient.Delete(status.HangfireJobId);
            }

            // Обновляем статус
            await _statusManager.MarkAsCancelledAsync(request.JobId, ct);

            // Отправляем уведомление через SignalR
            await NotifyProcessingCancelled(request.JobId, ct);

            return Ok(new { success = true, message = "Задача отменена" });
        }
        catch (Exception ex)
        {
            // Errors from deletion, status update or SignalR notification all map to a 400 with
            // the exception message.
            return BadRequest($"Ошибка при отмене задачи: {ex.Message}");
        }
    }

    /// <summary>
    /// Отправить уведомление об отмене обработки
    /// </summary>
    private async Task NotifyProcessingCancelled(string jobId, CancellationToken ct)
    {
        // Anonymous payload sent to clients; the timestamp uses the round-trip "O" format, an ISO
        // 8601 UTC string such as 2000-01-01T00:00:00.0000000Z.
        var cancellationData = new
        {
            jobId = jobId,
            status = "cancelled",
            message = "Обработка была отменена пользователем",
            timestamp = DateTime.UtcNow.ToString("O")
        };

        // Only connections that joined this job's group receive the "ProcessingCancelled" event.
        var groupName = ActionHubConstants.GroupNames.AiWizardJobById(jobId);
        await _hubContext.Clients
            .Group(groupName)
            .SendAsync("ProcessingCancelled", cancellationData, cancellationToken: ct);
    }

    /// <summary>
    /// Запустить кластеризацию процессов
    /// </summary>
    [HttpPost]
    [ActionName("start-clustering")]
    public async Task<ActionResult<StartClusteringResponseDto>> StartClustering(
        [FromBody] StartClusteringRequestDto request,
        CancellationToken ct)
    {
        // Unlike StartProcessing, this path does not look for an existing active job before
        // creating a new one.
        try
        {
            var currentUser = new UserDto(User);

            var jobId = Guid.NewGuid().ToString();
            // The clustering job is passed to Hangfire the same way as a processing job: it is
            // serialized as an argument of the enqueued call.
            var clusteringJob = new ClusteringJobDto
            {
                JobId = jobId,
                ProcessMapIds = request.ProcessMapIds,
                UserId = currentUser.Id,
                CreatedAt = DateTime.UtcNow
            };

            // Сохраняем начальный статус
            var initialStatus = new ProcessingStatusDto
            {
                JobId = jobId,
                UserId = currentUser.Id,
                Status = ProcessingStatus.Queued,
                Progress = 0,
                StartedAt = DateTime.UtcNow,
                TotalFiles = request.ProcessMapIds.Count,
                ProcessedFiles = 0
            };

            // Same two-step status write as in StartProcessing: Queued first, then again after
            // Enqueue with the Hangfire id attached.
            await _statusManager.SetStatusAsync(jobId, initialStatus, ct);

            // Запускаем фоновую задачу
            var hangfireJobId = _backgroundJobClient.Enqueue<IProcessClusteringService>(
                service => service.ClusterProcessMapsAsync(clusteringJob, ct));

            initialStatus.HangfireJobId = hangfireJobId;
            await _statusManager.SetStatusAsync(jobId, initialStatus, ct);

            var response = new StartClusteringResponseDto
            {
                JobId = jobId,
                Success = true,
                Message = "Кластеризация процессов запущена",
                ProcessMapCount = request.ProcessMapIds.Count
            };

            return Ok(response);
        }
        catch (Exception ex)
        {
            // A failure while saving status or enqueueing returns Success = false with no JobId
            // set.
            return BadRequest(new StartClusteringResponseDto
            {
                Success = false,
                Message = $"Ошибка при запуске кластеризации: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// Интегрировать карты процессов с деревом
    /// </summary>
    [HttpPost]
    [ActionName("integrate-process-maps")]
    [ProducesResponseType(typeof(IntegrateProcessMapsResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<IntegrateProcessMapsResponseDto>> IntegrateProcessMaps(
        [FromBody] IntegrateProcessMapsRequestDto request,
        CancellationToken ct)
    {
        try
        {
            var currentUser = new UserDto(User);
            // The integration service decides success; a false Success is returned as 400 with the
            // service's own response body unchanged.
            var response = await _integrationService.IntegrateProcessMapsAsync(request, currentUser.Id, ct);

            if (response.Success)
            {
                return Ok(response);
            }

            return BadRequest(response);
        }
        catch (Exception ex)
        {
            // Exceptions are wrapped into the same response type, so clients always receive an
            // IntegrateProcessMapsResponseDto shape.
            return BadRequest(new IntegrateProcessMapsResponseDto
            {
                Success = false,
                Message = $"Ошибка при интеграции карт: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// Генерация предложений авто-привязок карт процессов к узлам дерева
    /// </summary>
    [HttpPost]
    [ActionName("suggest-mappings")]
    public async Task<ActionResult<SuggestMapMappingsResponseDto>> SuggestMappings(
        [FromBody] SuggestMapMappingsRequestDto request,
        CancellationToken ct)
    {
        try
        {
            // Валидация
            if (request.ProcessMaps == null || request.ProcessMaps.Count == 0)
            {
                // Both lists must be non-null and non-empty before the service is called; the
                // process maps are checked first, so a request missing both gets only this
                // message.
                return BadRequest(new SuggestMapMappingsResponseDto
                {
                    Success = false,
                    Message = "Не предоставлено ни одной карты процесса для анализа"
                });
            }

            if (request.TreeNodes == null || request.TreeNodes.Count == 0)
            {
                return BadRequest(new SuggestMapMappingsResponseDto
                {
                    Success = false,
                    Message = "Не предоставлено ни одного узла дерева для привязки"
                });
            }

            // Генерируем предложения через сервис
            var result = await _autoMapSuggestionService.SuggestMappingsAsync(request, ct);

            // The service result is returned as 200 whatever its own Success flag holds.
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new SuggestMapMappingsResponseDto
            {
                Success = false,
                Message = $"Ошибка при генерации предложений: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// Создать пространство из кластеров
    /// </summary>
    [HttpPost]
    [ActionName("create-space-from-clustering")]
    [ProducesResponseType(typeof(CreateSpaceFromClusteringResponseDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<CreateSpaceFromClusteringResponseDto>> CreateSpaceFromClustering(
        [FromBody] CreateSpaceFromClusteringRequestDto request,
        CancellationToken ct)
    {
        try
        {
            var currentUser = new UserDto(User);
            // Mirrors IntegrateProcessMaps: the service's Success flag chooses between 200 and 400
            // with the same body.
            var response = await _integrationService.CreateSpaceFromClusteringAsync(request, currentUser.Id, ct);

            if (response.Success)
            {
                return Ok(response);
            }

            return BadRequest(response);
        }
        catch (Exception ex)
        {
            return BadRequest(new CreateSpaceFromClusteringResponseDto
            {
                Success = false,
                Message = $"Ошибка при создании пространства: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// Three minutes per file with a floor of two: 0 files give Math.Max(2, 0) = 2, and 10 files
    /// give 30.
    /// </summary>
    private static int CalculateEstimatedDuration(int fileCount)
    {
        // Примерная оценка: 3 минуты на файл, не менее 2 минут
        return Math.Max(2, fileCount * 3);
    }

    /// <summary>
    /// Body of the cancel request; JobId defaults to an empty string, so a body without it is
    /// answered with "Job ID is required".
    /// </summary>
    public class CancelProcessingRequest
    {
        public string JobId { get; set; } = string.Empty;
    }
}
