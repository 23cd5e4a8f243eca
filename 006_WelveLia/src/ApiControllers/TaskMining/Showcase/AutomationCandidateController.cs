/*
 * Serves HTTP endpoints under api/v0/automation-candidates to list, read, create, edit and delete
 * automation candidates, build a series draft, and export a Word document. Each action binds
 * route, query or body values, calls one method on one of three injected services, and turns the
 * result into an HTTP response. Access rules are set by attributes. The class-level ones cover
 * every action, and each action adds either a named permission or a role on the resource whose id
 * is the parameter marked ResourceId. The controller keeps no state between requests.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.TaskMining;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Enums;

namespace WelveLia.ApiControllers.TaskMining.Showcase;

[ApiController]
[Authorize]
[ProLicensedResource]
[Tags("Automation Candidates API")]
[Route("api/v0/automation-candidates")]
public class AutomationCandidateController(
	IAutomationCandidateService candidateService,
	AutomationCandidateExportService exportService,
	AutomationCandidateSeriesDraftService seriesDraftService) : ControllerBase
{
	[HttpGet]
	[ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
	public async Task<IActionResult> GetList([FromQuery] string search, CancellationToken cancellationToken)
	{
		// The target-typed new wraps the caller's claims principal so the service receives the
		// caller's identity along with the search text.
		var dto = await candidateService.GetListAsync(search, new(User), cancellationToken);
		return Ok(dto);
	}

	[HttpGet("{candidateId:guid}")]
	[ResourceAccess(AccessRuleResourceType.AutomationCandidates, AccessRole.Reader)]
	public async Task<IActionResult> GetDetails([ResourceId] Guid candidateId, CancellationToken cancellationToken)
	{
		// The empty property pattern matches only a non-null result, so a missing candidate falls
		// through to the 404 below.
		if (await candidateService.GetDetailsAsync(candidateId, cancellationToken) is { } dto)
			return Ok(dto);

		return NotFound();
	}

	[HttpGet("by-source")]
	[ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
	public async Task<IActionResult> GetBySource(
		[FromQuery] AutomationCandidateSourceKind sourceKind, [FromQuery] int localId, CancellationToken cancellationToken)
	{
		// There is no 404 branch here: whatever the service returns is sent with 200, wrapped as a
		// candidateId property.
		var candidateId = await candidateService.FindBySourceAsync(sourceKind, localId, cancellationToken);
		return Ok(new { candidateId });
	}

	[HttpGet("{candidateId:guid}/records")]
	[ResourceAccess(AccessRuleResourceType.AutomationCandidates, AccessRole.Reader)]
	public async Task<IActionResult> GetRecords([ResourceId] Guid candidateId, CancellationToken cancellationToken)
	{
		// Unlike GetDetails and GetRecordEvents, this always answers 200 with the service result.
		var records = await candidateService.GetRecordsAsync(candidateId, cancellationToken);
		return Ok(records);
	}

	[HttpGet("{candidateId:guid}/records/{recordId:int}/events")]
	[ResourceAccess(AccessRuleResourceType.AutomationCandidates, AccessRole.Reader)]
	public async Task<IActionResult> GetRecordEvents([ResourceId] Guid candidateId, int recordId, CancellationToken cancellationToken)
	{
		// A null result, for example a record id not under this candidate, becomes 404.
		if (await candidateService.GetRecordEventsAsync(candidateId, recordId, cancellationToken) is { } events)
			return Ok(events);
		return NotFound();
	}

	[HttpPost]
	[ActionAccessByPermission("ModuleTaskMiningFunctionsAutomationCandidatesActionsCreateKey")]
	public async Task<IActionResult> Create([FromBody] CreateCandidateRequest request, CancellationToken cancellationToken)
	{
		// SelectedVariants defaults to null when the body omits it, so the service must accept
		// null as well as a list of string lists.
		var id = await candidateService.CreateAsync(request.SourceKind, request.LocalId, request.Department,
			request.SelectedVariants, cancellationToken);
		return Ok(new { candidateId = id });
	}

	[HttpPatch("{candidateId:guid}")]
	[ResourceAccess(AccessRuleResourceType.AutomationCandidates, AccessRole.Editor)]
	public async Task<IActionResult> Update([ResourceId] Guid candidateId, [FromBody] UpdateCandidateRequest request, CancellationToken cancellationToken)
	{
		await candidateService.UpdateAsync(candidateId, request.Name, request.Description, cancellationToken);
		return Ok();
	}

	/// <summary>
	/// The route's record id and the body's EventIds are passed straight through, and the Editor
	/// role is required.
	/// </summary>
	[HttpPut("{candidateId:guid}/records/{recordId:int}/hidden-events")]
	[ResourceAccess(AccessRuleResourceType.AutomationCandidates, AccessRole.Editor)]
	public async Task<IActionResult> SetHiddenEvents(
		[ResourceId] Guid candidateId, int recordId, [FromBody] SetHiddenEventsRequest request, CancellationToken cancellationToken)
	{
		await candidateService.SetHiddenEventsAsync(candidateId, recordId, request.EventIds, cancellationToken);
		return Ok();
	}

	[HttpPost("{candidateId:guid}/series-draft")]
	[ResourceAccess(AccessRuleResourceType.AutomationCandidates, AccessRole.Editor)]
	public async Task<IActionResult> GenerateSeriesDraft([ResourceId] Guid candidateId, CancellationToken cancellationToken)
	{
		var dto = await seriesDraftService.GenerateAsync(candidateId, cancellationToken);
		return Ok(dto);
	}

	/// <summary>
	/// Both attributes are declared, so the export needs the named permission and at least the
	/// Reader role on this candidate.
	/// </summary>
	[HttpPost("{candidateId:guid}/export-das")]
	[ActionAccessByPermission("ModuleTaskMiningFunctionsRpaTzExportActionsExecuteKey")]
	[ResourceAccess(AccessRuleResourceType.AutomationCandidates, AccessRole.Reader)]
	public async Task<IActionResult> ExportDas(
		[ResourceId] Guid candidateId, [FromBody] ExportDasRequest request, CancellationToken cancellationToken)
	{
		// The route id and the body's options are packed positionally into the export service's
		// argument object, so the order must match that type's constructor.
		var bytes = await exportService.ExportAsync(new(candidateId, request.RecordId, request.UseAiFilling,
			request.BreakPages, request.NumbersInPages, request.ImageData), cancellationToken);

		// The bytes are sent as a download with the Word OpenXML MIME type and a fixed .docx file
		// name.
		return File(bytes,
			"application/vnd.openxmlformats-officedocument.wordprocessingml.document",
			"ТЗ_на_роботизацию.docx");
	}

	[HttpDelete("{candidateId:guid}")]
	[ResourceAccess(AccessRuleResourceType.AutomationCandidates, AccessRole.Editor)]
	public async Task<IActionResult> Delete([ResourceId] Guid candidateId, CancellationToken cancellationToken)
	{
		await candidateService.DeleteAsync(candidateId, cancellationToken);
		return Ok();
	}

	/// <summary>
	/// Request body for Create; SourceKind and LocalId name the source the candidate is built from.
	/// </summary>
	public sealed record CreateCandidateRequest(
		AutomationCandidateSourceKind SourceKind,
		int LocalId,
		string Department,
		System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<string>> SelectedVariants = null);

	public sealed record UpdateCandidateRequest(string Name, string Description);

	public sealed record SetHiddenEventsRequest(IReadOnlyList<int> EventIds);

	/// <summary>
	/// Options for ExportDas; ImageData is passed to the export service unchanged as a string.
	/// </summary>
	public sealed record ExportDasRequest(
		int RecordId,
		bool UseAiFilling,
		bool BreakPages,
		bool NumbersInPages,
		string ImageData);
}
