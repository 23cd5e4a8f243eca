/*
 * Exposes HTTP endpoints that create, edit, list and delete approval templates, each a thin
 * pass-through to IApprovalTemplateService. Write requests are mapped with Mapster from
 * ApprovalTemplateRequest into the application's ApprovalTemplateDto. The acting user's id comes
 * from a UserDto built from the request's User principal. Results return as SuccessResponse
 * objects whose message is a localized string keyed by the operation. Read endpoints map service
 * results into a full or a lite response shape. Every route comes from the class template with the
 * ActionName filling [action], e.g. create-template gives
 * api/v0/approval/template/create-template, and the three writes carry ProLicensedResource on top
 * of the class-level BaseLicensedResource.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MapsterMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Interfaces;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels.Approvals;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.Approvals;

namespace WelveLia.ApiControllers.Approval;

/// <summary>
/// API controller for managing approval templates, including operations to create, update, and delete templates.
/// </summary>
[Tags("Approval Templates API")]
[ApiController]
[Authorize]
[BaseLicensedResource]
[Route("api/v0/approval/template/[action]")]
public class ApprovalTemplateController : ControllerBase
{
    #region Ctor

    private readonly IApprovalTemplateService _approvalTemplateService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IMapper _mapper;

    /// <summary>
    /// Initializes a new instance of the ApprovalTemplateController class.
    /// </summary>
    /// <param name="approvalTemplateService">The service for managing approval templates.</param>
    /// <param name="localizer">The localizer for app messages.</param>
    /// <param name="mapper">The mapper for mapping DTOs to view models and input models.</param>
    public ApprovalTemplateController(
        IApprovalTemplateService approvalTemplateService,
        IStringLocalizer<SharedResource> localizer,
        IMapper mapper)
    {
        _approvalTemplateService = approvalTemplateService;
        _localizer = localizer;
        _mapper = mapper;
    }

    #endregion

    #region Endpoints

    /// <summary>
    /// Creates a new approval template based on the provided request.
    /// </summary>
    /// <param name="request">The request containing the details of the approval template to create.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>An IActionResult indicating the result of the operation.</returns>
    [HttpPost]
    [ActionName("create-template")]
    [ProLicensedResource]
    public async Task<IActionResult> CreateApprovalTemplateAsync(
        [FromBody] ApprovalTemplateRequest request,
        CancellationToken cancellationToken)
    {
        // The DTO type is written with its full namespace because the using directives at the top
        // don't import it.
        var templateDto = _mapper.Map<Application.DTOs.ProcessModeling.ApprovalTemplates.ApprovalTemplateDto>(request);
        var userDto = new UserDto(User);
        // The id of the new template is produced by the service, and it is what the client
        // receives as the response data.
        var templateId = await _approvalTemplateService
            .CreateApprovalTemplateAsync(templateDto, userDto.Id, cancellationToken);
        return Ok(new SuccessResponse(
            _localizer["ApprovalTemplateCreated"],
            templateId));
    }

    /// <summary>
    /// Updates an existing approval template based on the provided request.
    /// </summary>
    /// <param name="request">The request containing the details of the approval template to update.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>An IActionResult indicating the result of the operation.</returns>
    [HttpPut]
    [ActionName("update-template")]
    [ProLicensedResource]
    public async Task<IActionResult> EditApprovalTemplateAsync(
        [FromBody] ApprovalTemplateRequest request,
        CancellationToken cancellationToken)
    {
        // Unlike create, the id sent back below is the Id of the mapped DTO, so it comes from the
        // client's request and not from the service.
        var templateDto = _mapper.Map<Application.DTOs.ProcessModeling.ApprovalTemplates.ApprovalTemplateDto>(request);
        var userDto = new UserDto(User);
        await _approvalTemplateService
            .EditApprovalTemplateAsync(templateDto, userDto.Id, cancellationToken);
        return Ok(new SuccessResponse(
            _localizer["ApprovalTemplateEdited"],
            templateDto.Id));
    }

    /// <summary>
    /// Retrieves all approval templates based on the provided search and sorting parameters.
    /// </summary>
    /// <param name="search">The search string to filter approval templates by name.</param>
    /// <param name="sortField">The field to sort the results by.</param>
    /// <param name="sortDirection">The direction to sort the results (asc or desc).</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>An IActionResult containing a list of approval templates that match the criteria.</returns>
    [HttpGet]
    [ActionName("get-templates")]
    public async Task<IActionResult> GetApprovalTemplatesAsync(
        [FromQuery] string search = "",
        [FromQuery] string sortField = "creationDate",
        [FromQuery] string sortDirection = "desc",
        CancellationToken cancellationToken = default)
    {
        // The query values go to the service as given. When a client omits them, search is empty
        // and sorting is by creationDate descending. Which sortField and sortDirection strings are
        // honoured depends on the service.
        var templates = await _approvalTemplateService
            .GetApprovalTemplatesAsync(search, sortField, sortDirection, cancellationToken);
        var responses = _mapper.Map<System.Collections.Generic.IEnumerable<ApprovalTemplateResponse>>(templates);
        return Ok(responses);
    }

    /// <summary>
    /// Gets a lite list of approval templates (ID and Name only).
    /// Used for quick lookups in context menus and dialogs.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Lightweight list of approval templates.</returns>
    [HttpGet]
    [ActionName("get-lite-templates")]
    public async Task<IActionResult> GetLiteApprovalTemplatesAsync(
        CancellationToken cancellationToken = default)
    {
        // Repeats get-templates' default query (empty search, creationDate, desc), so both
        // endpoints return the same templates in the same order and differ only in the response
        // shape they are mapped to.
        var templates = await _approvalTemplateService
            .GetApprovalTemplatesAsync(string.Empty, "creationDate", "desc", cancellationToken);
        var responses = _mapper.Map<System.Collections.Generic.IEnumerable<ApprovalTemplateLiteResponse>>(templates);
        return Ok(responses);
    }

    /// <summary>
    /// Deletes an approval template based on the provided identifier.
    /// </summary>
    /// <param name="id">The unique identifier of the approval template to delete.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>An IActionResult indicating the result of the operation.</returns>
    [HttpDelete("{id}")]
    [ActionName("delete-template")]
    [ProLicensedResource]
    public async Task<IActionResult> DeleteApprovalTemplateAsync(
        Guid id,
        CancellationToken cancellationToken)
    {
        // The {id} segment follows the action name, giving
        // api/v0/approval/template/delete-template/{id}. The same route id is echoed back as the
        // response data.
        await _approvalTemplateService.DeleteApprovalTemplateAsync(id, cancellationToken);

        return Ok(new SuccessResponse(
            _localizer["ApprovalTemplateDeleted"],
            id));
    }

    #endregion
}
