/*
 * Exposes HTTP endpoints for listing, inspecting, renaming and exporting task-mining processes,
 * each delegating to a read, rename, composition or map-export service. Every action first
 * resolves the caller's allowed departments through the data-scope service from the current User
 * and passes that set to the service. The service decides visibility, and the controller turns a
 * null result or false flag into 404. The map preview and export actions share a threshold range,
 * which MapPreviewRequestValidator enforces on preview requests, and they convert
 * BadRequestException into a 400 carrying its message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.TaskMining.Read;

using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Models.Audit;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Services.TaskMining;
using WelveLia.Services.TaskMining.Dtos;
using FluentValidation;
using WelveLia.Application.Exceptions;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.ApiControllers.TaskMining.Showcase;

/// <summary>
/// API для просмотра и управления Операционными анализами
/// </summary>
[ApiController]
[Route("api/v0/oa/processes")]
[Authorize]
[Tags("Operations Analysis Processes API")]
[ProLicensedResource]
public class OperationsAnalysisProcessController : ControllerBase
{
    /// <summary>
    /// Services are injected per request and only read afterwards. The controller keeps no state of
    /// its own between calls.
    /// </summary>
    private readonly ProcessReadService       _processReadService;
    private readonly ProcessMapExportService  _processMapExportService;
    private readonly ShowcaseRenameService    _renameService;
    private readonly ProcessCompositionService _compositionService;
    private readonly ISecurityAuditService    _securityAuditService;
    /// <summary>
    /// Supplies the caller's permitted departments. Every action calls it before the service call,
    /// so each result is limited to that scope.
    /// </summary>
    private readonly ITaskMiningDataScopeService _dataScopeService;
    public OperationsAnalysisProcessController(ProcessReadService processReadService,
                                                  ProcessMapExportService processMapExportService,
                                                  ShowcaseRenameService renameService,
                                                  ProcessCompositionService compositionService,
                                                  ISecurityAuditService securityAuditService,
                                                  ITaskMiningDataScopeService dataScopeService)
    {
        _compositionService      = compositionService;
        _processReadService      = processReadService;
        _processMapExportService = processMapExportService;
        _renameService           = renameService;
        _securityAuditService    = securityAuditService;
        _dataScopeService        = dataScopeService;
    }

    /// <summary>Rename a process</summary>
    [HttpPut("{localId:int}/name")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessesActionsEditKey")]
    public async Task<IActionResult> Rename(int localId, [FromBody] ShowcaseRenameRequest request, CancellationToken cancellationToken = default)
    {
        // A blank or whitespace-only name is rejected here, before any service or scope lookup
        // runs.
        if (string.IsNullOrWhiteSpace(request.Name))
            return BadRequest("Название не может быть пустым");

        // C# evaluates arguments left to right, so the department scope is awaited before the
        // rename itself is invoked.
        var ok = await _renameService.RenameProcessAsync(localId, request.Name, cancellationToken,
            await _dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken));
        // False covers both a process that does not exist and one outside the caller's
        // departments. Either way the caller gets 404, and no audit entry is written.
        if (!ok) return NotFound();

        // The audit entry is recorded only after a successful rename. The message embeds the new
        // name as the user supplied it.
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action         = LoggableAction.Update,
            ActionResult   = AuditOperationResult.Success,
            Resource       = "EpisodeProcessRecord",
            ResourceId     = localId.ToString(),
            Message        = $"Renamed process {localId} to \"{request.Name}\""
        }, cancellationToken);

        // 204 with no body. The client must refetch details to see the new name.
        return NoContent();
    }

    /// <summary>Получить список процессов</summary>
    [HttpGet]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessesActionsEditKey")]
    public async Task<IActionResult> GetList(
        [FromQuery] string department,
        [FromQuery] int      skip   = 0,
        [FromQuery] int      take   = 50,
        [FromQuery] string?  search = null,
        [FromQuery] string?   sortField = null,
        [FromQuery] string?   sortDir = null,
        [FromQuery] int?     recorderId = null,
        [FromQuery] int?     themeLocalId = null,
        CancellationToken   cancellationToken = default)
    {
        // Paging, search, sort and filter values pass through unchanged, with defaults skip 0 and
        // take 50. The named allowedDepartments argument comes after the optional recorder and
        // theme filters.
        var result = await _processReadService.GetListAsync(
            department,
            skip,
            take,
            search,
            sortField,
            sortDir,
            cancellationToken,
            recorderId,
            themeLocalId,
            allowedDepartments: await _dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken));

        return Ok(result);
    }

    /// <summary>Получить детали процесса</summary>
    [HttpGet("{localId:int}")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessesActionsEditKey")]
    public async Task<IActionResult> GetDetails(int localId, [FromQuery] string department, CancellationToken cancellationToken)
    {
        // The department from the query string and the caller's allowed departments both go to the
        // read service, which decides whether the process is visible.
        var result = await _processReadService.GetDetailsAsync(
            localId, department, cancellationToken,
            allowedDepartments: await _dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken));
        // A null result means the process was not found or not visible to the caller, and both
        // become 404.
        return result is null ? NotFound() : Ok(result);
    }

    /// <summary>Получить состав процесса</summary>
    [HttpGet("{localId:int}/composition")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessesActionsEditKey")]
    public async Task<IActionResult> GetComposition(int localId, CancellationToken cancellationToken)
    {
        // Unlike details, composition takes no department parameter and relies only on the
        // caller's allowed departments.
        var result = await _compositionService.GetAsync(localId, cancellationToken,
            await _dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken));
        return result is null ? NotFound() : Ok(result);
    }

    /// <summary>Operation sequence of a single process occurrence.</summary>
    [HttpGet("occurrences/{procOccId:int}/operations")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessesActionsEditKey")]
    public async Task<IActionResult> GetOccurrenceOperations(int procOccId, CancellationToken cancellationToken)
    {
        // The route is keyed by occurrence id rather than process localId, so it sits under
        // "occurrences/" to avoid clashing with the "{localId:int}" routes.
        var result = await _processReadService.GetOccurrenceOperationsAsync(
            procOccId,
            cancellationToken,
            allowedDepartments: await _dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken));
        return result is null ? NotFound() : Ok(result);
    }

    /// <summary>
    /// Body of the map-preview POST. Omitted optional fields default to the algorithmic build mode,
    /// connections enabled, and null selected variants.
    /// </summary>
    public record MapPreviewRequest(
        string   Department,
        double   EdgeThresholdPercent,
        bool     DisableConnections = false,
        ProcessMapBuildMode BuildMode = ProcessMapBuildMode.Algorithmic,
        IReadOnlyList<IReadOnlyList<string>>? SelectedVariants = null);
    /// <summary>
    /// Body of the export POST. It carries the same map settings as the preview plus the target
    /// map's Name and Level, which are packed into ProcessMapExportOptions.
    /// </summary>
    public record ExportToMapRequest(
        string   Department,
        string   Name,
        byte     Level,
        double   EdgeThresholdPercent,
        bool     DisableConnections = false,
        ProcessMapBuildMode BuildMode = ProcessMapBuildMode.Algorithmic,
        IReadOnlyList<IReadOnlyList<string>>? SelectedVariants = null);

    // Bounds for edge-frequency filtering in export/preview endpoints.
    public const double MinEdgeThresholdPercent = 0;
    /// <summary>
    /// Inclusive upper bound shared with the validator. For example, 99 is accepted while 99.5 or
    /// 100 is rejected.
    /// </summary>
    public const double MaxEdgeThresholdPercent = 99;

    /// <summary>Full preview of a candidate process map</summary>
    [HttpPost("{localId:int}/map-preview")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessMapExportActionsExecuteKey")]
    public async Task<IActionResult> BuildMapPreview(int localId, [FromBody] MapPreviewRequest request, CancellationToken cancellationToken)
    {
        // ModelState holds model-binding results and any validation registered for the request
        // type. When it is invalid, the service is not called.
        if (!ModelState.IsValid)
            return ValidationProblem(ModelState);

        try
        {
            // The source kind is fixed to Process, so this controller only previews maps built
            // from processes.
            var preview = await _processMapExportService.BuildPreviewAsync(
                ProcessMapSourceKind.Process,
                localId,
                request.Department,
                request.EdgeThresholdPercent,
                request.DisableConnections,
                request.BuildMode,
                request.SelectedVariants,
                await _dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken),
                cancellationToken);
            return Ok(preview);
        }
        catch (BadRequestException ex)
        {
            // Only BadRequestException is turned into 400 with its message. Any other exception
            // propagates out of the action.
            return BadRequest(ex.Message);
        }
    }

    /// <summary>Экспорт OA-процесса в PMM-карту</summary>
    [HttpPost("{localId:int}/export-to-map")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessMapExportActionsExecuteKey")]
    public async Task<IActionResult> ExportToMap(int localId, [FromBody] ExportToMapRequest request, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid)
            return ValidationProblem(ModelState);

        try
        {
            // The current user is passed twice: as a UserDto for the export itself and again to
            // compute the department scope.
            var result = await _processMapExportService.ExportAsync(
                ProcessMapSourceKind.Process,
                localId,
                request.Department,
                new ProcessMapExportOptions(
                    request.Name,
                    request.Level,
                    request.EdgeThresholdPercent,
                    request.DisableConnections,
                    request.BuildMode,
                    request.SelectedVariants),
                new UserDto(User),
                await _dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken),
                cancellationToken);
            return Ok(result);
        }
        catch (BadRequestException ex)
        {
            return BadRequest(ex.Message);
        }
    }

}

/// <summary>
/// Registered through FluentValidation. It checks only the edge threshold, not Department or
/// SelectedVariants.
/// </summary>
public sealed class MapPreviewRequestValidator : AbstractValidator<OperationsAnalysisProcessController.MapPreviewRequest>
{
    public MapPreviewRequestValidator()
    {
        // Both bounds are inclusive. A threshold of 0 or 99 passes, while -1 or 100 fails with a
        // validation error.
        RuleFor(request => request.EdgeThresholdPercent).InclusiveBetween(OperationsAnalysisProcessController.MinEdgeThresholdPercent, OperationsAnalysisProcessController.MaxEdgeThresholdPercent);
    }
}
