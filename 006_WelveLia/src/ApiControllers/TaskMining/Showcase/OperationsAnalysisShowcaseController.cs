/*
 * Exposes HTTP endpoints for Operations Analysis that read showcase results, the epoch list and
 * run history, and that start or stop a background Evolution run. Read actions pass the request
 * straight to ShowcaseReadService or EpochReadService and turn a null result into 204 or 404. Both
 * start actions check things in the same order before doing anything: request validation (custom
 * variant only), then LLM and embedding readiness from the AI settings, then whether a run is
 * already active. Only after all checks pass do they enqueue a Hangfire job and write an audit
 * entry. Stopping goes through RunStopService, and its outcome becomes 202 or 409.
 */
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.Interfaces.Ai;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Read;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.ApiControllers.TaskMining.Showcase;

/// <summary>
/// REST-интерфейс Operations Analysis витрины.
/// Все эндпоинты требуют авторизации и активную лицензию Pro.
/// </summary>
[ApiController]
[Authorize]
[ProLicensedResource]
[Tags("Operations Analysis Showcase API")]
[Route("api/v0/oa/[action]")]
public class OperationsAnalysisShowcaseController : ControllerBase
{
	private readonly ShowcaseReadService _showcaseReadService;
	private readonly EpochReadService _epochReadService;
	private readonly IAiSettingsProvider _aiSettingsProvider;
	private readonly RunStopService _runStopService;
	private readonly ISecurityAuditService _securityAuditService;

	public OperationsAnalysisShowcaseController(
		ShowcaseReadService showcaseReadService,
		EpochReadService epochReadService,
		IAiSettingsProvider aiSettingsProvider,
		RunStopService runStopService,
		ISecurityAuditService securityAuditService)
	{
		_showcaseReadService = showcaseReadService;
		_epochReadService = epochReadService;
		_aiSettingsProvider = aiSettingsProvider;
		_runStopService = runStopService;
		_securityAuditService = securityAuditService;
	}

	/// <summary>
	/// Возвращает список всех доступных эпох в системе.
	/// </summary>
	[HttpGet]
	[ActionName("epochs")]
	[ActionAccessByPermission("ModuleTaskMiningFunctionsEpochsActionsEditKey")]
	[ProducesResponseType(typeof(IReadOnlyList<EpochListItemDto>), StatusCodes.Status200OK)]
	public async Task<IActionResult> Epochs(CancellationToken cancellationToken)
	{
		// The service's list is returned with 200 as is; unlike Latest and Health, there is no
		// null-to-204 mapping here.
		var list = await _epochReadService.GetListAsync(cancellationToken);
		return Ok(list);
	}

	/// <summary>
	/// Возвращает последний набор результатов витрины Insight Intelligence.
	/// </summary>
	[HttpGet]
	[ActionName("latest")]
	[ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
	[ProducesResponseType(typeof(LatestShowcaseDto), StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status204NoContent)]
	public async Task<IActionResult> Latest(
		[FromQuery] string? department,
		CancellationToken cancellationToken)
	{
		// The department query value, null included, goes to the service unchanged. A null result
		// becomes 204 No Content rather than 404.
		var dto = await _showcaseReadService.GetLatestAsync(department, cancellationToken);
		return dto is null ? NoContent() : Ok(dto);
	}

	/// <summary>
	/// Возвращает метаданные последнего Evolution-прогона витрины.
	/// </summary>
	[HttpGet]
	[ActionName("health")]
	[ActionAccessByPermission("ModuleTaskMiningFunctionsModelHealthActionsEditKey")]
	[ProducesResponseType(typeof(ModelHealthDto), StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status204NoContent)]
	public async Task<IActionResult> Health(CancellationToken cancellationToken)
	{
		var dto = await _showcaseReadService.GetHealthAsync(cancellationToken);
		return dto is null ? NoContent() : Ok(dto);
	}

	/// <summary>
	/// Ставит Evolution-прогон в очередь Hangfire.
	/// </summary>
	[HttpPost("~/api/v0/oa/health/run")]
	[ActionAccessByPermission("ModuleTaskMiningFunctionsModelTrainingActionsExecuteKey")]
	[ProducesResponseType(StatusCodes.Status202Accepted)]
	[ProducesResponseType(StatusCodes.Status409Conflict)]
	[ProducesResponseType(StatusCodes.Status422UnprocessableEntity)]
	public async Task<IActionResult> RunHealth(CancellationToken cancellationToken)
	{
		// One settings read feeds both resolvers. The LLM and the embedding side must each resolve
		// to Ready. Either failure returns the same 422 body with code ai_not_configured, so the
		// response does not say which side is missing.
		var settings = await _aiSettingsProvider.GetAiSettingsAsync(cancellationToken);
		var llmResolution = LlmFlagsResolver.Resolve(settings);
		if (llmResolution.Kind != LlmResolutionKind.Ready)
			return UnprocessableEntity(new { code = "ai_not_configured" });

		var embedResolution = EmbedFlagsResolver.Resolve(settings);
		if (embedResolution.Kind != EmbedResolutionKind.Ready)
			return UnprocessableEntity(new { code = "ai_not_configured" });

		// The active-run check comes after the AI checks. A request with both problems therefore
		// gets 422, not 409.
		if (await _showcaseReadService.HasActiveRunAsync(cancellationToken))
			return Conflict();

		// The job is given CancellationToken.None rather than the request token. That token ends
		// with the HTTP request, while the queued run executes later in a Hangfire worker.
		BackgroundJob.Enqueue<ITaskMiningOrchestrationService>(
			service => service.RunTrainNowAsync(CancellationToken.None));

		// The audit entry is written after enqueuing, so it records that the job was queued, not
		// that training finished. The 202 response likewise only confirms acceptance.
		await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
		{
			Action = LoggableAction.Update,
			ActionResult = AuditOperationResult.Success,
			Resource = "TaskMiningRun",
			Message = "Task mining model training started"
		}, cancellationToken);

		return Accepted();
	}

	/// <summary>
	/// Ставит Evolution-прогон в очередь Hangfire с кастомными Processing-параметрами.
	/// </summary>
	[HttpPost("~/api/v0/oa/health/run-with-params")]
	[ActionAccessByPermission("ModuleTaskMiningFunctionsModelTrainingActionsExecuteKey")]
	[ProducesResponseType(StatusCodes.Status202Accepted)]
	[ProducesResponseType(StatusCodes.Status409Conflict)]
	[ProducesResponseType(StatusCodes.Status422UnprocessableEntity)]
	public async Task<IActionResult> RunHealthWithParams(
		[FromBody] ProcessingParametersDto parameters,
		CancellationToken cancellationToken)
	{
		// Validation runs before any settings or data read, so bad input fails without touching
		// them. Its 422 body carries an errorCodes list, unlike the code field used for the
		// ai_not_configured case below.
		var validationErrors = parameters.Validate();
		if (validationErrors.Count > 0)
			return UnprocessableEntity(new { errorCodes = validationErrors });

		var settings = await _aiSettingsProvider.GetAiSettingsAsync(cancellationToken);
		var llmResolution = LlmFlagsResolver.Resolve(settings);
		if (llmResolution.Kind != LlmResolutionKind.Ready)
			return UnprocessableEntity(new { code = "ai_not_configured" });

		var embedResolution = EmbedFlagsResolver.Resolve(settings);
		if (embedResolution.Kind != EmbedResolutionKind.Ready)
			return UnprocessableEntity(new { code = "ai_not_configured" });

		if (await _showcaseReadService.HasActiveRunAsync(cancellationToken))
			return Conflict();

		// Stored training controls are read first, and ApplyTo lays the request's values over
		// them. The combined set is flattened to JSON, and the job receives that string as its
		// argument. Hangfire stores the string with the job, so the job gets the values as they
		// stood when the request was handled.
		var control = await _showcaseReadService.GetTrainingControlsAsync(cancellationToken);
		var effective = parameters.ApplyTo(control);
		var effectiveParamsJson = effective.ToFlatJson();

		BackgroundJob.Enqueue<ITaskMiningOrchestrationService>(
			service => service.RunWithParamsAsync(effectiveParamsJson, CancellationToken.None));

		await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
		{
			Action = LoggableAction.Update,
			ActionResult = AuditOperationResult.Success,
			Resource = "TaskMiningRun",
			Message = "Task mining model retraining with custom parameters started"
		}, cancellationToken);

		return Accepted();
	}

	/// <summary>
	/// Запрашивает остановку активного Evolution-прогона.
	/// </summary>
	[HttpPost("~/api/v0/oa/health/stop")]
	[ActionAccessByPermission("ModuleTaskMiningFunctionsModelTrainingActionsExecuteKey")]
	[ProducesResponseType(StatusCodes.Status202Accepted)]
	[ProducesResponseType(StatusCodes.Status409Conflict)]
	public async Task<IActionResult> StopHealthRun(CancellationToken cancellationToken)
	{
		// Any outcome other than NoActiveRun yields 202. Only NoActiveRun gives 409, with a
		// Russian message saying no run is in progress.
		var outcome = await _runStopService.StopActiveRunAsync(cancellationToken);
		return outcome != StopRunOutcome.NoActiveRun
			? Accepted()
			: Conflict(new { message = "Нет выполняющегося прогона." });
	}

	/// <summary>
	/// Возвращает последние Evolution-прогоны Insight Intelligence.
	/// </summary>
	[HttpGet]
	[ActionName("health/history")]
	[ActionAccessByPermission("ModuleTaskMiningFunctionsModelHealthActionsEditKey")]
	[ProducesResponseType(typeof(IReadOnlyList<RunHistoryItemDto>), StatusCodes.Status200OK)]
	public async Task<IActionResult> HealthHistory(CancellationToken cancellationToken)
	{
		// The limit of 10 is fixed here, and no query parameter changes it.
		var list = await _showcaseReadService.GetRunHistoryAsync(10, cancellationToken);
		return Ok(list);
	}

	/// <summary>
	/// Возвращает детальную информацию об ошибке для конкретного прогона.
	/// </summary>
	[HttpGet("~/api/v0/oa/health/run-error/{runId:int}")]
	[ActionAccessByPermission("ModuleTaskMiningFunctionsModelHealthActionsEditKey")]
	[ProducesResponseType(typeof(RunErrorDto), StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status404NotFound)]
	public async Task<IActionResult> HealthRunError(int runId, CancellationToken cancellationToken)
	{
		// The :int route constraint keeps non-integer segments from reaching this action. An id
		// the service does not find comes back null and becomes 404.
		var dto = await _showcaseReadService.GetRunErrorAsync(runId, cancellationToken);
		return dto is null ? NotFound() : Ok(dto);
	}
}
