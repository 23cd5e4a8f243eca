/*
 * Exposes the HTTP endpoints for loading event logs into a business process: listing demo logs,
 * previewing an uploaded file, suggesting column roles, queuing an ingestion job and polling or
 * cancelling that job. Upload checks the file, id and mapping JSON before it asks the access guard
 * for Editor rights, then hands the file stream to the upload service and returns the job snapshot
 * with 202. Clients then read or cancel the job by its id. Each job action loads the job first, so
 * its business process id can drive the access check.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Ingestion;
using static WelveLia.Common.LimitsConstants;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Features;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.ApiControllers;

[ApiController]
[Authorize]
[ActionAccessByPermission(new[] { "ModuleProcessAnalyticsPrefixModuleActionsViewKey" })]
[ProLicensedResource]
[HandleBusinessProcessLicenseException]
[Route("api/v0/ingestion/[action]")]
[Tags("Event Log Ingestion")]
[RequireFeature("process_mining_module")]
public class EventLogIngestionApiController : ControllerBase
{
	private readonly IManualUploadService _uploadService;
	private readonly IBusinessProcessAccessGuard _accessGuard;
	private readonly IDemoEventLogCatalog _demoCatalog;
	private readonly IColumnMappingAdvisor _mappingAdvisor;
	private readonly IIngestionService _ingestionService;

	public EventLogIngestionApiController(
		IManualUploadService uploadService,
		IBusinessProcessAccessGuard accessGuard,
		IDemoEventLogCatalog demoCatalog,
		IColumnMappingAdvisor mappingAdvisor,
		IIngestionService ingestionService)
	{
		_uploadService = uploadService;
		_accessGuard = accessGuard;
		_demoCatalog = demoCatalog;
		_mappingAdvisor = mappingAdvisor;
		_ingestionService = ingestionService;
	}

	[HttpGet]
	[ActionName("demo-catalog")]
	[ProducesResponseType(typeof(IReadOnlyList<DemoEventLog>), StatusCodes.Status200OK)]
	public IActionResult DemoCatalog() => Ok(_demoCatalog.List());

	[HttpPost]
	[ActionName("upload")]
	[RequestSizeLimit(Limits.EVENT_LOG_UPLOAD_MAX_LIMIT_BYTES)]
	[ProducesResponseType(typeof(IngestionJobSnapshot), StatusCodes.Status202Accepted)]
	[ProducesResponseType(StatusCodes.Status400BadRequest)]
	[ProducesResponseType(StatusCodes.Status403Forbidden)]
	public async Task<IActionResult> Upload(
		IFormFile file,
		[FromForm] Guid businessProcessId,
		[FromForm] string sourceSystemTag,
		[FromForm] string processName,
		[FromForm] string mappingJson,
		[FromForm] string mode,
		CancellationToken cancellationToken)
	{
		// An empty file is rejected before the mapping is parsed or access is checked.
		if (file.Length == 0)
			return BadRequest(new { error = "Файл пуст" });
		if (businessProcessId == Guid.Empty)
			return BadRequest(new { error = "businessProcessId обязателен" });

		ColumnMapping mapping;
		try
		{
			// Only a JsonException is turned into a 400; any other parse failure propagates.
			mapping = ColumnMappingJson.Parse(mappingJson);
		}
		catch (System.Text.Json.JsonException)
		{
			return BadRequest(new { error = "Некорректный mappingJson" });
		}

		// Access is checked only after the cheap input checks pass, and uploading needs Editor
		// rights on the target process.
		var hasAccess = await _accessGuard.HasAccessAsync(User, businessProcessId, AccessRole.Editor, cancellationToken);
		if (!hasAccess)
			return Forbid();

		var currentUser = new UserDto(User);
		// The comparison ignores case, so "Replace" or "REPLACE" also count, and any other value,
		// null included, yields false.
		var replace = string.Equals(mode, "replace", StringComparison.OrdinalIgnoreCase);

		// The stream stays open until the method returns, which is after EnqueueAsync has
		// completed.
		await using var stream = file.OpenReadStream();
		try
		{
			// The file name goes both to the upload service and into the job request, and
			// LaunchDiscovery is always true here.
			var job = await _uploadService.EnqueueAsync(
				stream,
				file.FileName,
				businessProcessId,
				new IngestionJobRequest(
					file.FileName,
					mapping,
					replace,
					LaunchDiscovery: true,
					SourceSystemTag: sourceSystemTag,
					ProcessName: processName,
					false),
				currentUser.Id,
				cancellationToken);
			// The 202 carries the job snapshot, and the client polls the jobs route with the job
			// id.
			return Accepted(job);
		}
		catch (UnsupportedFileFormatException ex)
		{
			// A format the upload service rejects becomes a 400 with the exception message; other
			// failures propagate.
			return BadRequest(new { error = ex.Message });
		}
	}

	[HttpGet("{jobId:guid}")]
	[ActionName("jobs")]
	[ProducesResponseType(typeof(IngestionJobSnapshot), StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status403Forbidden)]
	[ProducesResponseType(StatusCodes.Status404NotFound)]
	public async Task<IActionResult> GetJob(Guid jobId, CancellationToken cancellationToken)
	{
		// A missing job returns 404 before any access check, because the job supplies the business
		// process id to check.
		var job = await _ingestionService.GetAsync(jobId, cancellationToken);
		if (job == null)
			return NotFound();
		var hasAccess = await _accessGuard.HasAccessAsync(User, job.BusinessProcessId, AccessRole.Reader, cancellationToken);
		if (!hasAccess)
			return Forbid();
		return Ok(IngestionJobSnapshot.From(job));
	}

	[HttpPost("{jobId:guid}/cancel")]
	[ActionName("jobs")]
	[ProducesResponseType(typeof(IngestionJobSnapshot), StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status403Forbidden)]
	[ProducesResponseType(StatusCodes.Status404NotFound)]
	public async Task<IActionResult> CancelJob(Guid jobId, CancellationToken cancellationToken)
	{
		var job = await _ingestionService.GetAsync(jobId, cancellationToken);
		if (job == null)
			return NotFound();
		// Cancelling needs Editor rights but uses the guard's check that ignores the licence.
		var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(
			User,
			job.BusinessProcessId,
			AccessRole.Editor,
			cancellationToken);
		if (!hasAccess)
			return Forbid();
		await _ingestionService.CancelAsync(jobId, cancellationToken);
		// The job is read again to return its state after cancelling, falling back to the
		// pre-cancel job if that read returns null.
		var updated = await _ingestionService.GetAsync(jobId, cancellationToken);
		return Ok(IngestionJobSnapshot.From(updated ?? job));
	}

	[HttpPost]
	[ActionName("preview")]
	[RequestSizeLimit(Limits.EVENT_LOG_PREVIEW_MAX_LIMIT_BYTES)]
	[ProducesResponseType(typeof(ManualUploadPreview), StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status400BadRequest)]
	public async Task<IActionResult> Preview(IFormFile file, CancellationToken cancellationToken)
	{
		// Unlike Upload, a null file is also checked here.
		if (file == null || file.Length == 0)
			return BadRequest(new { error = "Файл пуст" });

		await using var stream = file.OpenReadStream();
		var preview = await _uploadService.PreviewAsync(stream, file.FileName, cancellationToken);
		return Ok(preview);
	}

	[HttpPost]
	[ActionName("suggest-mapping")]
	[ProducesResponseType(typeof(ColumnMappingAdvice), StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status204NoContent)]
	[ProducesResponseType(StatusCodes.Status400BadRequest)]
	public async Task<IActionResult> SuggestMapping(
		[FromBody] ColumnMappingAdviceRequest request,
		CancellationToken cancellationToken)
	{
		// A null request, null columns or zero columns all give a 400.
		if (request?.Columns == null || request.Columns.Count == 0)
			return BadRequest(new { error = "Нет колонок для подбора ролей" });

		// The record copy replaces null SampleRows with an empty array, so the advisor never gets
		// null sample rows.
		var advice = await _mappingAdvisor.SuggestAsync(
			request with { SampleRows = request.SampleRows ?? Array.Empty<IReadOnlyDictionary<string, string>>() },
			cancellationToken);

		// No advice from the advisor is reported as 204 rather than an error.
		return advice != null ? Ok(advice) : NoContent();
	}
}
