/*
 * Exposes role administration over HTTP: listing, spreadsheet export, reading one role with its
 * permissions, saving a role and deleting one. The route template appends each action's
 * ActionName, so the list is GET api/v0/user-roles/user-roles. Reading, saving and deleting a
 * single role share api/v0/user-roles/user-role and are told apart by HTTP verb. Every action
 * needs an authenticated caller holding a permission key: the view key for list and export and the
 * edit key for the rest; save and delete also carry the Pro licence attribute. All work is
 * delegated to the role service; saving writes permissions in a second call, and deleting is
 * followed by a profile-update notification.
 */
namespace WelveLia.ApiControllers.Identity;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.Identity.Roles;
using WelveLia.Application.Interfaces.Core.Security;
using Infrastructure.Auth.ActionFilters;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.Licence;
using SerializationTypes.Responses;
using UserAuth;

/// <summary>
/// Roles API
/// </summary>
[Tags("Roles API")]
[Route("api/v0/user-roles/[action]")]
[Authorize]
[CheckBlockedTokens]
[BaseLicensedResource]
public class RolesController : ControllerBase
{
    /// <summary>
    /// Shared by all actions; delete also takes a second service per request through
    /// [FromServices].
    /// </summary>
    private readonly IRoleService _roleService;

    /// <summary>
    /// Initializes a new instance of the <see cref="RolesController"/> class.
    /// </summary>
    /// <param name="roleService"></param>
    public RolesController(IRoleService roleService)
    {
        _roleService = roleService;
    }

    /// <summary>
    /// Load list of system roles with roles
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <response code="200">Ok</response>
    [HttpGet]
    [ActionName("user-roles")]
    [ActionAccessByPermission("ModuleAdminSubModulesRolesPrefixModuleActionsViewKey")]
    [ProducesResponseType(typeof(List<RoleViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IReadOnlyCollection<RoleGetDto>> GetListAsync(CancellationToken cancellationToken)
    {
        // The collection from the service is returned as the 200 body without any further shaping.
        return await _roleService.GetListAsync(cancellationToken);
    }

    /// <summary>
    /// Export list of roles
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <response code="200">Ok</response>
    [HttpGet]
    [ActionName("export")]
    [ActionAccessByPermission("ModuleAdminSubModulesRolesPrefixModuleActionsViewKey")]
    public async Task<IActionResult> ExportListAsync(CancellationToken cancellationToken)
    {
        // The service returns the finished workbook as raw bytes, which are held in memory in full
        // before sending.
        byte[] result = await _roleService.ExportList(cancellationToken);

        // The spreadsheet MIME type and the download name roles.xlsx make the client treat the
        // response as a file attachment.
        return File(result,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            "roles.xlsx");
    }

    /// <summary>
    /// Load user role with permissions
    /// </summary>
    /// <param name="role_id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <response code="200">Ok</response>
    [HttpGet]
    [ActionName("user-role")]
    [ActionAccessByPermission("ModuleAdminSubModulesRolesPrefixModuleActionsEditKey")]
    [ProducesResponseType(typeof(RoleViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetByIdWithPermissionsAsync(string role_id, CancellationToken cancellationToken)
    {
        // role_id is not part of the route template, so it is bound by name, for example GET
        // api/v0/user-roles/user-role?role_id=42.
        var role = await _roleService.GetByIdWithPermissionsAsync(role_id, cancellationToken);
        return Ok(role);
    }

    /// <summary>
    /// Create new role
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    /// <response code="200">Ok</response>
    [HttpPost]
    [ProLicensedResource]
    [ActionName("user-role")]
    [ActionAccessByPermission("ModuleAdminSubModulesRolesPrefixModuleActionsEditKey")]
    [ProducesResponseType(typeof(CreateOrUpdateRoleRequest), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> RegisterRoleAsync([FromBody] CreateOrUpdateRoleRequest request)
    {
        // The service returns a message and the role id; the id is needed as RoleId for the
        // permission update below, so that update must run after this call. This action has no
        // CancellationToken parameter, so the permission update below uses
        // HttpContext.RequestAborted instead.
        var (message, returnValue) = await _roleService.CreateOrUpdateAsync(request);
        // The request's permissions become the role's permission claims.
        if (request.Permissions is not null)
            await _roleService.UpdatePermissionsAsync(new UpdateRolePermissionsRequest { RoleId = returnValue, Permissions = [.. request.Permissions] }, HttpContext.RequestAborted);
        // The same message and role id from the save are wrapped into the success response.
        return Ok(new SuccessResponse(message, returnValue));
    }

    /// <summary>
    /// Delete user role
    /// </summary>
    /// <param name="role_id"></param>
    /// <param name="accessRulesCommandService"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <response code="200">Ok</response>
    [HttpDelete]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleAdminSubModulesRolesPrefixModuleActionsEditKey")]
    [ActionName("user-role")]
    [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> DeleteAsync(string role_id, [FromServices] IAccessRulesCommandService accessRulesCommandService, CancellationToken cancellationToken)
    {
        // The delete call takes no cancellation token, so an aborted request does not stop it.
        string response = await _roleService.DeleteAsync(role_id);
        // This runs only after the delete returns; if DeleteAsync throws, no notification is sent.
        await accessRulesCommandService.EnsureNotifyToUpdateProfiles(cancellationToken);
        // The service's string result is returned as the 200 body.
        return Ok(response);
    }
}
