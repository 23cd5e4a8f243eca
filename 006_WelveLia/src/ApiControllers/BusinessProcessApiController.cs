/*
 * Exposes two authenticated endpoints over the business process registry: one returns property
 * view models for the calling user, and the other records that the registry was exported. Reads go
 * through BusinessProcessesService with a UserDto built from the request's claims principal. The
 * export endpoint first records a first-occurrence milestone and then writes a security audit
 * entry, in that order. Both actions share one route pattern and the class-level filters.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.InputModels;
using WelveLia.Services;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.UserAuth;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.ViewModels;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;

namespace WelveLia.ApiControllers;

/// <summary>
/// Every action inherits these filters, and the optional maxLevel route segment must be an integer
/// when present, though neither action reads it.
/// </summary>
[Authorize]
[CheckBlockedTokens]
[BaseLicensedResource]
[Route("api/v0/[action]/{maxLevel:int?}")]
[ApiController]
[Tags("Business Process API")]
public class BusinessProcessApiController: ControllerBase
{
    private readonly BusinessProcessesService _businessProcessService;
    private readonly ISecurityAuditService _securityAuditService;
    private readonly ITtvMilestoneRecorder _ttvMilestoneRecorder;
    
    public BusinessProcessApiController(
        BusinessProcessesService businessProcessesService,
        ISecurityAuditService securityAuditService,
        ITtvMilestoneRecorder ttvMilestoneRecorder
    )
    {
        _businessProcessService = businessProcessesService;
        _securityAuditService = securityAuditService;
        _ttvMilestoneRecorder = ttvMilestoneRecorder;
    }
    
    
    /// <summary>
    /// Returns business process's property VM list for client
    /// </summary>
    /// <returns>List of BpPropViewModel </returns>
    /// <response code="200">Success</response>
    /// <response code="400">Bad request</response>
    /// <response code="403">Authorization data not found</response>
    [HttpGet]
    [ActionName("business-process/get-bp-props")]
    [ProducesResponseType(typeof(List<BpPropViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ActionAccessByPermission("ModuleProcessRegistryPrefixModuleActionsViewKey")]
    public Task<List<BpPropViewModel>> GetBpProperties(CancellationToken cancellationToken)
    {
        // UserDto wraps the current claims principal for the service, and the token lets an
        // aborted request cancel the query.
        return _businessProcessService.GetBpPropsAsync(new UserDto(User), cancellationToken);
    }

    // POST api/v0/business-process-export-event
    [HttpPost]
    [ActionName("business-process-export-event")]
    public async Task<IActionResult> AddEventAuditBpExport(EventAuditBpExportRequest request)
    {
        // Guid.Empty is passed as the first argument, and the request-aborted token cancels
        // recording if the client disconnects; if this call throws, the audit entry below is never
        // written.
        await _ttvMilestoneRecorder.RecordFirstOccurrence(Guid.Empty, TtvMilestoneType.BusinessProcessRegistryExported, HttpContext.RequestAborted);

        // The result is always logged as Success with "xlsx" as the message; the object's id fills
        // ResourceId, while only its name goes into the payload.
        await _securityAuditService.LogInfo(new SecurityLogArguments <LoggableAction>{
            Action = LoggableAction.Export,
            ActionResult = AuditOperationResult.Success,
            Resource = "BusinessProcessRegistrySpace",
            ResourceId = request.OperationObjectId,
            Message = "xlsx",
            Payload = new {
                request.OperationObjectName
            }
        });
        
        // Ok(true) sends a 200 response whose body is true.
        return Ok(true);
    }
}
