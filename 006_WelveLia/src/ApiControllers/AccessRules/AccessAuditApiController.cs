/*
 * Serves read-only HTTP GET endpoints for auditing who can access what. Each action passes its
 * route or query values and the request's cancellation token to IAccessAuditService and returns
 * the service result as the response body, with no extra processing. The controller holds no state
 * besides the injected service, so requests can arrive in any order.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.DTOs.Core.AccessAudit;
using WelveLia.Services.Core.AccessAudit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.UserAuth;
using Microsoft.AspNetCore.Http;

namespace WelveLia.ApiControllers.AccessRules;

/// <summary>
/// Every action inherits these class-level attributes, so all routes below sit under
/// api/v0/access-audit/ and require an authenticated caller plus whatever CheckBlockedTokens and
/// BaseLicensedResource enforce.
/// </summary>
[Tags("Access Audit API")]
[Authorize]
[CheckBlockedTokens]
[Route("api/v0/access-audit/")]
[ApiController]
[BaseLicensedResource]
public class AccessAuditApiController : ControllerBase
{
    private readonly IAccessAuditService _accessAuditService;

    public AccessAuditApiController(IAccessAuditService accessAuditService)
    {
        _accessAuditService = accessAuditService;
    }

    /// <summary>
    /// Полный аудит прав пользователя: роли и разрешения.
    /// </summary>
    [HttpGet("user/{userId}")]
    public async Task<AccessAuditByUserDto> GetByUserId(string userId, CancellationToken cancellationToken)
    {
        // userId is taken from the route segment, so GET api/v0/access-audit/user/42 passes "42"
        // through unchanged; the controller does no validation of its own.
        return await _accessAuditService.GetByUserIdAsync(userId, cancellationToken);
    }

    /// <summary>
    /// Поиск пользователей с правом на разрешение.
    /// </summary>
    [HttpGet("permission")]
    public async Task<IReadOnlyCollection<PermissionAuditAllowedUserDto>> GetAllowedUsersByPermissionKey([FromQuery] [Required] string permissionKey, CancellationToken cancellationToken)
    {
        // Because of [Required] under [ApiController], a request without permissionKey fails model
        // validation and gets a 400 response before this line runs.
        return await _accessAuditService.GetAllowedUsersByPermissionKey(permissionKey, cancellationToken);
    }

    /// <summary>
    /// Поиск пользователей с правом на ресурс.
    /// </summary>
    [HttpGet("resource")]
    public async Task<IReadOnlyCollection<ResourceAuditAllowedUserDto>> GetAllowedUsersByResource([FromQuery][Required] string resourceId,
        [FromQuery] WelveLia.Shared.Enums.AccessRuleResourceType resourceType,
        CancellationToken cancellationToken)
    {
        return await _accessAuditService.GetAllowedUsersByResource(resourceId, resourceType, cancellationToken);
    }

    /// <summary>
    /// Список разрешений, доступных пользователям.
    /// </summary>
    [HttpGet("permissions/accesses")]
    public async Task<AccessesDto> GetAccessesByPermission([FromQuery] AccessFilterByPermissionDto dto, CancellationToken cancellationToken)
    {
        // The filter DTO is bound from query-string parameters matching its property names.
        return await _accessAuditService.GetAccessesByPermission(dto, cancellationToken);
    }

    /// <summary>
    /// Список ресурсов, доступных пользователям.
    /// </summary>
    [HttpGet("resources/accesses")]
    public async Task<AccessesByResourceDto> GetAccessesByResource([FromQuery] AccessFilterByResourceDto dto, CancellationToken cancellationToken)
    {
        return await _accessAuditService.GetAccessesByResource(dto, cancellationToken);
    }
}
