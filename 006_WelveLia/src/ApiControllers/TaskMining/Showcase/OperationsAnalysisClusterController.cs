/*
 * Exposes cluster listing, KPI, detail, orphan and rename endpoints. Reads go to
 * ClusterReadService, while orphan lookup and renaming go to ClusterCurationService. Every action
 * needs the same permission key on top of authentication and the pro licence. Unlike the analytics
 * and employee controllers, no allowed-department set is resolved or passed to the services here.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.TaskMining.Read;

namespace WelveLia.ApiControllers.TaskMining.Showcase;

[ApiController]
[Authorize]
[ProLicensedResource]
[Tags("Operations Analysis Clusters API")]
[Route("api/v0/oa/clusters")]
public class OperationsAnalysisClusterController(
    ClusterReadService clusterReadService,
    ClusterCurationService curationService) : ControllerBase
{
    /// <summary>
    /// Paging, search, sort and kind values are forwarded unchanged. Any interpretation or range
    /// checking of these values happens in ClusterReadService, and skip/take default to 0 and 50.
    /// </summary>
    [HttpGet]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsActivityEventsActionsEditKey")]
    public async Task<IActionResult> GetList(
        [FromQuery] int skip = 0,
        [FromQuery] int take = 50,
        [FromQuery] string? search = null,
        [FromQuery] string? sortField = null,
        [FromQuery] string? sortDir = null,
        [FromQuery] string? kind = null,
        CancellationToken cancellationToken = default)
    {
        var result = await clusterReadService.GetListAsync(skip, take, search, sortField, sortDir, kind, cancellationToken);
        return Ok(result);
    }

    [HttpGet("kpi")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsActivityEventsActionsEditKey")]
    public async Task<IActionResult> GetKpi(CancellationToken cancellationToken = default)
    {
        var result = await clusterReadService.GetKpiAsync(cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// The :int constraint means a non-numeric id never reaches this action. The cluster's members
    /// are paged and searched with the same defaults as the list.
    /// </summary>
    [HttpGet("{localId:int}")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsActivityEventsActionsEditKey")]
    public async Task<IActionResult> GetDetails(
        int localId,
        [FromQuery] int skip = 0,
        [FromQuery] int take = 50,
        [FromQuery] string? search = null,
        CancellationToken cancellationToken = default)
    {
        var result = await clusterReadService.GetDetailsAsync(localId, skip, take, search, cancellationToken);
        // A null result from the service means no such cluster and becomes 404.
        return result is not null ? Ok(result) : NotFound();
    }

    [HttpGet("orphans")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsActivityEventsActionsEditKey")]
    public async Task<IActionResult> GetOrphans(CancellationToken cancellationToken = default)
    {
        var result = await curationService.GetOrphansAsync(cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// The new name arrives as a JSON body. A false result from RenameAsync maps to 404, and
    /// success returns 204 with no body.
    /// </summary>
    [HttpPut("{localId:int}/name")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsActivityEventsActionsEditKey")]
    public async Task<IActionResult> Rename(
        int localId,
        [FromBody] ClusterRenameRequest request,
        CancellationToken cancellationToken = default)
    {
        var success = await curationService.RenameAsync(localId, request.Name, cancellationToken);
        return success ? NoContent() : NotFound();
    }
}

/// <summary>
/// This is the body model for the rename endpoint, and Name is passed to the curation service as
/// is.
/// </summary>
public record ClusterRenameRequest(string Name);
