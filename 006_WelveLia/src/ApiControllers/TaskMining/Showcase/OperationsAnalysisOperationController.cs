/*
 * Serves HTTP endpoints over task-mining operations: a paged list, details, the events of one
 * occurrence, renaming, and building or exporting a process map from an operation. Every action
 * first asks the data-scope service for the departments the current user may see, then passes that
 * set to the service doing the work. The services apply the scoping, not the controller. A null or
 * false result from a service becomes 404, and a BadRequestException from the map service becomes
 * 400 with its message.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.Exceptions;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining;
using WelveLia.TaskMining.Read;
using WelveLia.Domain.Core.Audit.Enums;

namespace WelveLia.ApiControllers.TaskMining.Showcase;

/// <summary>
/// Compatibility API for the Task Mining Showcase "Operations Analysis → Operations".
/// </summary>
[ApiController]
[ProLicensedResource]
[Tags("Operations Analysis Operations API")]
[Route("api/v0/oa/operations")]
[Authorize]
public class OperationsAnalysisOperationController : ControllerBase
{
    private readonly OperationReadService _operationReadService;
    private readonly OperationEventsService _operationEventsService;
    private readonly ShowcaseRenameService _renameService;
    private readonly ProcessMapExportService _processMapExportService;
    private readonly ISecurityAuditService _securityAuditService;
    /// <summary>
    /// Consulted on every request to turn the caller's claims, wrapped in a UserDto, into the
    /// allowed-department set that each service call receives.
    /// </summary>
    private readonly ITaskMiningDataScopeService _dataScopeService;

    public OperationsAnalysisOperationController(
        OperationReadService operationReadService,
        OperationEventsService operationEventsService,
        ShowcaseRenameService renameService,
        ProcessMapExportService processMapExportService,
        ISecurityAuditService securityAuditService,
        ITaskMiningDataScopeService dataScopeService)
    {
        _operationReadService = operationReadService;
        _operationEventsService = operationEventsService;
        _renameService = renameService;
        _processMapExportService = processMapExportService;
        _securityAuditService = securityAuditService;
        _dataScopeService = dataScopeService;
    }

    /// <summary>
    /// GET operations list.
    /// </summary>
    [HttpGet]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsOperationsActionsEditKey")]
    public async Task<IActionResult> GetList(
        [FromQuery] string? department,
        [FromQuery] int skip = 0,
        [FromQuery] int take = 50,
        [FromQuery] string? search = null,
        [FromQuery] string? sortField = null,
        [FromQuery] string? sortDir = null,
        CancellationToken cancellationToken = default)
    {
        // The allowed-department lookup is awaited inside the argument list, so it finishes before
        // GetListAsync starts. The optional department filter and the paging and sort values go
        // through unchanged, with skip defaulting to 0 and take to 50.
        var data = await _operationReadService.GetListAsync(
            department,
            skip,
            take,
            search,
            sortField,
            sortDir,
            await _dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken),
            cancellationToken);
        return Ok(data);
    }

    /// <summary>
    /// GET operation details.
    /// </summary>
    [HttpGet("{localId:int}")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsOperationsActionsEditKey")]
    public async Task<IActionResult> GetDetails(
        int localId,
        [FromQuery] string? department,
        [FromQuery] int skip = 0,
        [FromQuery] int take = 50,
        CancellationToken cancellationToken = default)
    {
        var details = await _operationReadService.GetDetailsAsync(
            localId, department, skip, take,
            await _dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken),
            cancellationToken);
        // A null result means no operation was found for this localId within the caller's scope,
        // and the endpoint answers 404.
        return details is not null ? Ok(details) : NotFound();
    }

    /// <summary>
    /// GET events of a specific occurrence by compound (localId, traceId, occurrenceIndex).
    /// Returns 404 if occurrence not found.
    /// </summary>
    [HttpGet("{localId:int}/occurrences/{traceId:int}/{occurrenceIndex:int}/events")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsOperationsActionsEditKey")]
    public async Task<IActionResult> GetEvents(
        int localId,
        int traceId,
        int occurrenceIndex,
        CancellationToken cancellationToken)
    {
        // The argument order differs from GetDetails here: the cancellation token comes before the
        // allowed-department set, matching GetEventsAsync's signature.
        var result = await _operationEventsService.GetEventsAsync(
            localId, traceId, occurrenceIndex, cancellationToken,
            await _dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken));
        return result is not null ? Ok(result) : NotFound();
    }

    /// <summary>
    /// PUT rename: write new name for the operation.
    /// </summary>
    [HttpPut("{localId:int}/name")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsOperationsActionsEditKey")]
    public async Task<IActionResult> Rename(
        int localId,
        [FromBody] ShowcaseRenameRequest request,
        CancellationToken cancellationToken = default)
    {
        // This repeats the record's validation inside the action, so null, empty or
        // whitespace-only names such as "   " are turned away before any service or audit call.
        if (string.IsNullOrWhiteSpace(request.Name))
            return BadRequest("Название не может быть пустым");

        var ok = await _renameService.RenameOperationAsync(localId, request.Name, cancellationToken,
            await _dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken));
        // When the service reports failure, the action returns 404 and writes no audit entry.
        if (!ok) return NotFound();

        // The audit entry is written only after a successful rename. It records the operation id
        // as a string and includes the new name in the message.
        await _securityAuditService.LogInfo(new WelveLia.Models.Audit.SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(WelveLia.TaskMining.Models.OperationRecord),
            ResourceId = localId.ToString(),
            Message = $"Renamed operation {localId} to \"{request.Name}\""
        }, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Builds a preview from an operation, reusing the request type declared in
    /// OperationsAnalysisProcessController. ProcessMapSourceKind.Operation tells the shared export
    /// service to treat localId as an operation id.
    /// </summary>
    [HttpPost("{localId:int}/map-preview")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessMapExportActionsExecuteKey")]
    public async Task<IActionResult> BuildMapPreview(int localId, [FromBody] OperationsAnalysisProcessController.MapPreviewRequest request, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid) return ValidationProblem(ModelState);
        // Only BadRequestException is turned into a 400 response. Any other exception from the
        // service propagates out of the action.
        try
        {
            // The scope and token use named arguments, so the optional parameters of
            // BuildPreviewAsync that sit between them and SelectedVariants keep their defaults.
            var data = await _processMapExportService.BuildPreviewAsync(ProcessMapSourceKind.Operation, localId, request.Department, request.EdgeThresholdPercent, request.DisableConnections, request.BuildMode, request.SelectedVariants, allowedDepartments: await _dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken), ct: cancellationToken);
            return Ok(data);
        }
        catch (BadRequestException ex) { return BadRequest(ex.Message); }
    }

    /// <summary>
    /// Same scoping and error handling as the preview, but the result is exported under the name
    /// and level given in the request.
    /// </summary>
    [HttpPost("{localId:int}/export-to-map")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessMapExportActionsExecuteKey")]
    public async Task<IActionResult> ExportToMap(int localId, [FromBody] OperationsAnalysisProcessController.ExportToMapRequest request, CancellationToken cancellationToken)
    {
        if (!ModelState.IsValid) return ValidationProblem(ModelState);
        try
        {
            // Two UserDto instances are built from the same User: one goes straight to
            // ExportAsync, the other feeds the allowed-department lookup. The request's map
            // settings are bundled into ProcessMapExportOptions.
            var data = await _processMapExportService.ExportAsync(ProcessMapSourceKind.Operation, localId, request.Department, new ProcessMapExportOptions(request.Name, request.Level, request.EdgeThresholdPercent, request.DisableConnections, request.BuildMode, request.SelectedVariants), new UserDto(User), await _dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken), cancellationToken);
            return Ok(data);
        }
        catch (BadRequestException ex) { return BadRequest(ex.Message); }
    }
}

/// <summary>
/// Model binding validates this body: Name is required, at most 1000 characters, and must contain
/// at least one non-whitespace character. For example, "a" passes and "  " fails the pattern.
/// </summary>
public record ShowcaseRenameRequest(
    [Required]
    [MaxLength(1000)]
    [RegularExpression(@".*\S.*", ErrorMessage = "Название не может быть из одних пробелов.")]
    string Name);
