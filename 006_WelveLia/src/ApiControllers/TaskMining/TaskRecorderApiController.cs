/*
 * Exposes task recorder management over HTTP: listing and inspecting recorders, editing them,
 * linking them to each other or to OHS, licensing, hiding and restoring them. Most actions hand
 * their input to the recorder, series or license service and return the result, often mapped to
 * view models with Mapster. Actions that change live recorder state (batch update, activate,
 * deactivate, hide) then search the resolver's ConnectedRecorders for matching recorder ids. They
 * push a SignalR message to each matching connection through the hub context, so the data change
 * must finish before the notifications go out. The class-level authorization and license
 * attributes cover every action, and some actions add a pro-license or permission check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using WelveLia.Application.DTOs.TaskRecorder.RecordingRules;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.TaskMining;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;
using WelveLia.ViewModels.License;
using MapsterMapper;

namespace WelveLia.ApiControllers.TaskMining;

/// <summary>
/// The [action] route token is replaced by each method's ActionName, so ActionName("") serves the
/// bare api/v0/task-recorder path and the HTTP verb tells those actions apart.
/// </summary>
[ApiController]
[Tags("Task Recorder API")]
[Authorize]
[BaseLicensedResource]
[Route("api/v0/task-recorder/[action]")]
public class TaskRecorderApiController : ControllerBase
{
	private readonly ITaskRecorderService _taskRecorderService;
	private readonly ITaskRecordSeriesService _taskRecordSeriesService;
	private readonly IMapper _mapper;
	private readonly IHubContext<TaskRecorderHub> _hubContext;
	/// <summary>
	/// ConnectedRecorders pairs a SignalR connection id (the key passed to Clients.Client) with a
	/// value carrying RecorderId, which is how database recorders are matched to live clients.
	/// </summary>
	private readonly TaskRecordersResolver _resolver;
	private readonly ITMLicensesService _tmLicensesService;
	private readonly IDataSetQueryFacade _dataSetQueryFacade;

	public TaskRecorderApiController(
		ITaskRecorderService taskRecorderService,
		ITaskRecordSeriesService taskRecordSeriesService,
		IHubContext<TaskRecorderHub> hubContext,
		TaskRecordersResolver resolver,
		IMapper mapper,
		ITMLicensesService tmLicensesService,
		IDataSetQueryFacade dataSetQueryFacade)
	{
		_taskRecorderService = taskRecorderService;
		_taskRecordSeriesService = taskRecordSeriesService;
		_mapper = mapper;
		_hubContext = hubContext;
		_resolver = resolver;
		_tmLicensesService = tmLicensesService;
		_dataSetQueryFacade = dataSetQueryFacade;
	}

	[HttpGet]
	[ProLicensedResource]
	[ActionName("")]
	[ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
	public async Task<ActionResult> GetTaskRecorders([FromQuery] TaskRecorderFilter? filter = null, CancellationToken ct = default)
	{
		// The filter may be null, in which case the query string supplied no filter; the result
		// carries the page of recorders plus Total and WithDataIssuesCount.
		var result = await _taskRecorderService.GetRecorders(new UserDto(User), filter, ct);

		var data = _mapper.Map<List<TaskRecorderViewModel>>(result.Recorders);

		// Volumes for the whole page come from one call rather than one per recorder;
		// GetValueOrDefault leaves the type's default for any id missing from the returned
		// dictionary.
		var eventVolumesByRecorderIds = await _taskRecorderService.GetEventsVolumeByRecorderIds(data.Select(recorder => recorder.Id).ToList(), ct);
		
		foreach(var viewModel in data)
		{
			viewModel.EventsVolume = eventVolumesByRecorderIds.GetValueOrDefault(viewModel.Id);
		}

		// The response is an anonymous object, so the JSON shape is Data, Total and
		// WithDataIssuesCount.
		return Ok(new { Data = data, result.Total, result.WithDataIssuesCount });
	}

	[HttpGet]
	[ProLicensedResource]
	[ActionName("departments")]
	[ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
	public async Task<ActionResult> GetDepartments()
	{
		var data = await _taskRecorderService.GetDepartments(new UserDto(User));

		return Ok(data);
	}

	[HttpGet]
	[ProLicensedResource]
	[ActionName("positions")]
	[ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
	public async Task<ActionResult> GetPositions()
	{
		var data = await _taskRecorderService.GetPositions();

		return Ok(data);
	}

	[HttpGet]
	[ActionName("hidden")]
	[ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
	public async Task<ActionResult> GetHiddenTaskRecorders()
	{
		var hiddenRecorders = await _taskRecorderService.GetHiddenRecorders();

		// Each hidden recorder is wrapped in its view model one by one, with no Mapster mapping.
		return Ok(hiddenRecorders.Select(x => new HiddenTaskRecorderViewModel(x)));
	}

	[HttpGet]
	[ActionName("versions")]
	[ProLicensedResource]
	public async Task<ActionResult> GetTaskRecordersVersions()
	{
		var data = await _taskRecorderService.GetRecordersVersions();

		return Ok(data);
	}

	[HttpGet]
	[ActionName("details")]
	[ProLicensedResource]
	public async Task<ActionResult> GetTaskRecorderDetails([FromQuery] Guid id)
	{
		var data = await _taskRecorderService.GetRecorderDetails(id);

		return Ok(data);
	}

	[HttpGet]
	[ActionName("details-series")]
	[ProLicensedResource]
	public async Task<ActionResult> GetTaskRecorderDetailsSeries([FromQuery] int recorderId, CancellationToken ct)
	{
		// Unlike the details action, which takes a Guid, the series lookup takes the recorder's
		// int id.
		var data = await _taskRecordSeriesService.GetSeriesForRecorder(recorderId, ct);

		return Ok(data);
	}

	[HttpGet]
	[ActionName("{recorderId}/permissions")]
	[ActionAccessByPermission("ModuleAdminSubModulesRecordingRulesPrefixModuleActionsViewKey")]
	public async Task<ActionResult> GetTaskRecorderPermissions(
		[FromRoute] Guid recorderId,
		[FromServices] RecorderPolicyService recorderPolicyService,
		CancellationToken cancellationToken)
	{
		RecorderActiveRulesDto activeRules = await recorderPolicyService.GetActiveRulesAsync(recorderId, cancellationToken);
		return Ok(activeRules);
	}

	[HttpGet]
	[ActionName("task-license-histories")]
	public async Task<ActionResult> GetTaskRecorderDetails()
	{
		// This overload shares the details method name but returns license activation history
		// records, not recorder details.
		LicenseActivationHistoryDetailed[] details = await _tmLicensesService.GetMonitorLicenseActivationHistoryRecords();

		return Ok(details);
	}

	[HttpPut]
	[ActionName("")]
	[ProLicensedResource]
	public async Task<ActionResult> UpdateTaskRecorder([FromBody] TaskRecorder trs)
	{
		var result = await _taskRecorderService.UpdateRecorder(trs);

		return Ok(_mapper.Map<TaskRecorderViewModel>(result));
	}

	[HttpPut]
	[ActionName("batch")]
	[ProLicensedResource]
	public async Task<ActionResult> BatchUpdateRecorders([FromBody] BatchUpdateTaskRecordersInput input)
	{
		var updatedRecorders = await _taskRecorderService.BatchUpdateRecorders(input);

		var recorderViewModels = _mapper.Map<List<TaskRecorderViewModel>>(updatedRecorders);
		foreach (var recorder in recorderViewModels)
		{
			// On no match, FirstOrDefault over key/value pairs yields a default pair whose Value
			// is null, so the check below skips offline recorders; only the first matching
			// connection is notified.
			var connectedRecorder = _resolver.ConnectedRecorders
				.FirstOrDefault(x => x.Value.RecorderId == recorder.Id);
			if (connectedRecorder.Value != null)
			{
				await _hubContext.Clients.Client(connectedRecorder.Key)
					.SendAsync("RecorderInfoUpdated", recorder);
			}
		}

		return Ok();
	}

	[HttpPut]
	[ActionName("link-to-ohs")]
	[ProLicensedResource]
	public async Task<ActionResult> LinkTaskRecorderToOhs(
		[FromBody] LinkTaskRecorderToOhsRequest request,
		CancellationToken ct = default)
	{
		// The acting user's id is built from the request's claims principal and passed on with the
		// request.
		var result = await _taskRecorderService.LinkTaskRecorderToOhsAsync(request, new UserDto(User).Id, ct);

		return Ok(_mapper.Map<TaskRecorderViewModel>(result));
	}

	[HttpPut]
	[ActionName("batch-link-to-ohs")]
	[ProLicensedResource]
	public async Task<ActionResult> BatchLinkTaskRecordersToOhsDepartment(
		[FromBody] LinkTaskRecordersToOhsDepartmentRequest request,
		CancellationToken ct = default)
	{
		var linkedRecorders = await _taskRecorderService.BatchLinkTaskRecordersToOhsDepartmentAsync(request, new UserDto(User).Id, ct);

		return Ok(_mapper.Map<List<TaskRecorderViewModel>>(linkedRecorders));
	}

	[HttpPut]
	[ActionName("unlink-from-ohs")]
	public async Task<IActionResult> UnlinkTaskRecordersFromOhs(
		[FromBody] UnlinkTaskRecordersFromOhsRequest request,
		CancellationToken ct = default)
	{
		var unlinkedRecorders = await _taskRecorderService.UnlinkTaskRecordersFromOhsAsync(request, new UserDto(User).Id, ct);

		return Ok(_mapper.Map<List<TaskRecorderViewModel>>(unlinkedRecorders));
	}

	[HttpGet]
	[ActionName("autolink-ohs-preview")]
	public async Task<IActionResult> AutolinkOhsPreview(CancellationToken ct = default)
	{
		var result = await _taskRecorderService.AutolinkOhsRecordersGetPreview(ct);

		return Ok(result);
	}

	[HttpPost]
	[ActionName("autolink-ohs-submit")]
	public async Task<IActionResult> AutolinkOhsSubmit(
		List<LinkTaskRecorderToOhsRequest> linkModels,
		CancellationToken ct = default)
	{
		await _taskRecorderService.AutolinkOhsRecordersSubmit(linkModels, new UserDto(User).Id, ct);

		return Ok();
	}

	[HttpPost]
	[ActionName("activate")]
	[ProLicensedResource]
	[Authorize]
	public async Task<ActionResult> ActivateRecorder([FromBody] ActivateRecorderModel model)
	{
		// The result is keyed by recorder id, as the ContainsKey and indexer below rely on; its
		// values are what connected clients receive.
		var result = await _tmLicensesService.ActivateRecorders(model);
		var recorders = result;

		// ToArray takes a snapshot of the matching connections before the awaited sends begin.
		var toUpdateRecorders = _resolver.ConnectedRecorders
			.Where(x => recorders.ContainsKey(x.Value.RecorderId)).ToArray();

		#region SignalR update recorders info

		foreach (var recorder in toUpdateRecorders)
		{
			// Every entry here passed the ContainsKey filter, so this indexer lookup finds its
			// key.
			var curRecorder = recorders[recorder.Value.RecorderId];

			await _hubContext.Clients.Client(recorder.Key)
				.SendAsync("RecorderInfoUpdated", curRecorder);
		}

		#endregion

		return Ok();
	}

	[HttpPost]
	[ActionName("deactivate-recorders")]
	[ProLicensedResource]
	public async Task<ActionResult> DeactivateRecorder([FromBody] DeactivateRecordersModel request)
	{
		// The two flags choose which license kinds are removed from the listed recorders; the
		// returned dictionary drives the same notification loop as activation.
		var result = await _tmLicensesService.DeactivateRecorders(request.Ids, request.IsDeactivateLightLicense, request.IsDeactivateDarkLicense);
		var recorders = result;

		var toUpdateRecorders = _resolver.ConnectedRecorders
			.Where(x => recorders.ContainsKey(x.Value.RecorderId)).ToArray();

		#region SignalR update recorders info

		foreach (var recorder in toUpdateRecorders)
		{
			var curRecorder = recorders[recorder.Value.RecorderId];

			await _hubContext.Clients.Client(recorder.Key)
				.SendAsync("RecorderInfoUpdated", curRecorder);
		}

		#endregion

		return Ok();
	}

	[HttpPost]
	[ActionName("link-to-another")]
	[ProLicensedResource]
	public async Task<ActionResult> LinkTaskRecorder(int recorderId, int linkToRecorderId)
	{
		// Both ids are plain ints, which [ApiController] binds from the query string.
		await _taskRecorderService.LinkTaskRecorder(recorderId, linkToRecorderId);

		return Ok();
	}

	[HttpPost]
	[ActionName("unlink-from-another")]
	[ProLicensedResource]
	public async Task<ActionResult> UnlinkTaskRecorder(Guid recorderId)
	{
		// Unlinking identifies the recorder by Guid, while linking uses int ids.
		await _taskRecorderService.UnlinkTaskRecorder(recorderId);

		return Ok();
	}

	[HttpDelete]
	[ActionName("hide-recorders")]
	[ProLicensedResource]
	public async Task<ActionResult> HideTaskRecorders([FromQuery] int[] ids)
	{
		// No data set is sourced from recorders here, so hiding touches recorders only.
		var recordersToRemove = await _taskRecorderService.HideRecorders(ids);

		// recordersToRemove maps recorder id to a record exposing Id and Guid; only those
		// currently connected are notified.
		var toUpdateRecorders = _resolver.ConnectedRecorders
			.Where(x => recordersToRemove.ContainsKey(x.Value.RecorderId)).ToArray();

		foreach (var recorder in toUpdateRecorders)
		{
			var curRecorder = recordersToRemove[recorder.Value.RecorderId];

			// Hidden recorders that are online receive DeleteIdleStateTimer with their int id and
			// Guid.
			await _hubContext.Clients.Client(recorder.Key)
				.SendAsync("DeleteIdleStateTimer", curRecorder.Id, curRecorder.Guid);
		}

		// The ping date update runs only when at least one recorder was hidden, yet it gets every
		// requested id, not just those returned.
		if (recordersToRemove.Any())
		{
			await _taskRecorderService.AddOrUpdateLastPingDateAsync(ids);
		}

		return Ok();
	}

	[HttpPost]
	[ActionName("restore")]
	[ProLicensedResource]
	public async Task<ActionResult> RestoreTaskRecorder([FromBody] int[] recorderIds)
	{
		// Restoring sends no SignalR message, unlike hiding.
		await _taskRecorderService.RestoreTaskRecorders(recorderIds);

		return Ok();
	}

}
