/*
 * Exposes HTTP endpoints under api/v0/share for listing and creating shares of maps, task-record
 * projects, task-record series and business processes, and for updating or deleting a share by its
 * id, all delegated to IShareService. Maps, projects and series go through the service's generic
 * GetSharesByEntityKey and ShareEntity methods, with type arguments for the key type, share
 * entity, shared entity and access-request type plus a key selector. Business processes use
 * dedicated service methods instead. Each route-scoped endpoint pairs a ResourceAccess attribute
 * with a [ResourceId] parameter, and write endpoints answer 204 No Content.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.Share;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Share;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Share;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.ApiControllers
{
    /// <summary>
    /// Every action requires an authenticated user and carries BaseLicensedResource; actions that
    /// also declare ProLicensedResource stack it on top of these class-level attributes.
    /// </summary>
    [ApiController]
    [Authorize]
    [BaseLicensedResource]
    [Route("api/v0/share")]
    [Tags("Share entities API")]
    public class ShareApiController : ControllerBase
    {
        private readonly IShareService _service;

        public ShareApiController(IShareService service)
        {
            _service = service;
        }

        /// <summary>
        /// No resource-level attribute is applied, so only the class-level authorization and
        /// licence attributes govern this catalog.
        /// </summary>
        [HttpGet("user-catalog")]
        public async Task<IReadOnlyCollection<ShareUserItem>> GetUserCatalog(CancellationToken cancellationToken)
        {
            return await _service.GetUserCatalog(cancellationToken);
        }

        [HttpGet("map/{mapId}")]
        [ResourceAccess(resourceType: AccessRuleResourceType.Map, accessRole: AccessRole.Reader)]
        public async Task<IReadOnlyCollection<ShareGetDto>> GetSharesByMapId([ResourceId] Guid mapId, CancellationToken cancellationToken)
        {
            // The type arguments select Guid keys and the map share, map and map access-request
            // types, and p => p.Id tells the generic service which property to match against
            // mapId; unlike the other share listings, this one has no ProLicensedResource
            // attribute.
            return await _service.GetSharesByEntityKey<Guid, MapShare, Map, MapAccessRequest>(mapId, p => p.Id, cancellationToken);
        }

        [HttpGet("task-record-project/{taskRecordProjectId}")]
        [ProLicensedResource]
        [ResourceAccess(resourceType: AccessRuleResourceType.TaskRecorderProjects, accessRole: AccessRole.Reader)]
        public async Task<IReadOnlyCollection<ShareGetDto>> GetSharesByTaskRecordProjectId([ResourceId] Guid taskRecordProjectId, CancellationToken cancellationToken)
        {
            return await _service.GetSharesByEntityKey<Guid, TaskRecorderProjectShare, TaskRecorderProject, TaskRecorderProjectAccessRequest>(taskRecordProjectId, p => p.Id, cancellationToken);
        }

        [HttpGet("task-record-series/{taskRecordSeriesId}")]
        [ProLicensedResource]
        [ResourceAccess(resourceType: AccessRuleResourceType.TaskRecordSeries, accessRole: AccessRole.Reader)]
        public async Task<IReadOnlyCollection<ShareGetDto>> GetSharesByTaskRecordSeriesId([ResourceId] int taskRecordSeriesId, CancellationToken cancellationToken)
        {
            // Series are keyed by int rather than Guid, so the first type argument and the route
            // parameter type change together; with [ApiController], a non-integer segment fails
            // model binding and returns 400 before the service is called.
            return await _service.GetSharesByEntityKey<int, TaskRecordSeriesShare, TaskRecordSeries, TaskRecordSeriesAccessRequest>(taskRecordSeriesId, p => p.Id, cancellationToken);
        }

        /// <summary>
        /// Sharing a map is declared with FullAccess, while sharing a project, series or business
        /// process is declared with only Editor.
        /// </summary>
        [HttpPost("map/{mapId}")]
        [ProLicensedResource]
        [ResourceAccess(resourceType: AccessRuleResourceType.Map, accessRole: AccessRole.FullAccess)]
        public async Task<IActionResult> ShareMap([ResourceId] Guid mapId, [FromBody] EntityShareToUsersDto dto, CancellationToken cancellationToken)
        {
            // The sharer's id is read from the current ClaimsPrincipal through UserDto and passed
            // as a string together with the target id, the request body and the key selector.
            await _service.ShareEntity<Guid, MapShare, Map, MapAccessRequest>(mapId, new UserDto(User).Id.ToString(), dto, p => p.Id, cancellationToken);
            return NoContent();
        }

        [HttpPost("task-record-project/{taskRecordProjectId}")]
        [ProLicensedResource]
        [ResourceAccess(resourceType: AccessRuleResourceType.TaskRecorderProjects, accessRole: AccessRole.Editor)]
        public async Task<IActionResult> ShareTaskRecordProject([ResourceId] Guid taskRecordProjectId, [FromBody] EntityShareToUsersDto dto, CancellationToken cancellationToken)
        {
            await _service.ShareEntity<Guid, TaskRecorderProjectShare, TaskRecorderProject, TaskRecorderProjectAccessRequest>(taskRecordProjectId, new UserDto(User).Id.ToString(), dto, p => p.Id, cancellationToken);
            return NoContent();
        }

        [HttpPost("task-record-series/{taskRecordSeriesId}")]
        [ProLicensedResource]
        [ResourceAccess(resourceType: AccessRuleResourceType.TaskRecordSeries, accessRole: AccessRole.Editor)]
        public async Task<IActionResult> ShareTaskRecordSeries([ResourceId] int taskRecordSeriesId, [FromBody] EntityShareToUsersDto dto, CancellationToken cancellationToken)
        {
            await _service.ShareEntity<int, TaskRecordSeriesShare, TaskRecordSeries, TaskRecordSeriesAccessRequest>(taskRecordSeriesId, new UserDto(User).Id.ToString(), dto, p => p.Id, cancellationToken);
            return NoContent();
        }

        [HttpGet("business-process/{businessProcessId}")]
        [ProLicensedResource]
        [ResourceAccess(resourceType: AccessRuleResourceType.BusinessProcess, accessRole: AccessRole.Reader)]
        public async Task<IReadOnlyCollection<ShareGetDto>> GetSharesByBusinessProcessId([ResourceId] Guid businessProcessId, CancellationToken cancellationToken)
        {
            // A dedicated service method is used instead of the generic GetSharesByEntityKey, and
            // no key selector is passed.
            return await _service.GetBusinessProcessShares(businessProcessId, cancellationToken);
        }

        [HttpPost("business-process/{businessProcessId}")]
        [ProLicensedResource]
        [ResourceAccess(resourceType: AccessRuleResourceType.BusinessProcess, accessRole: AccessRole.Editor)]
        public async Task<IActionResult> ShareBusinessProcess([ResourceId] Guid businessProcessId, [FromBody] EntityShareToUsersDto dto, CancellationToken cancellationToken)
        {
            await _service.ShareBusinessProcess(businessProcessId, new UserDto(User).Id.ToString(), dto, cancellationToken);
            return NoContent();
        }

        /// <summary>
        /// Update and delete take only the share id and carry no ResourceAccess attribute; the
        /// whole UserDto is handed to the service instead of just the user id.
        /// </summary>
        [HttpPut("{id}")]
        [ProLicensedResource]
        public async Task<IActionResult> Update(Guid id, [FromBody] ShareUpdateDto dto, CancellationToken cancellationToken)
        {
            await _service.Update(new UserDto(User), id, dto, cancellationToken);
            return NoContent();
        }

        [HttpDelete("{id}")]
        [ProLicensedResource]
        public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
        {
            await _service.Delete(new UserDto(User), id, cancellationToken);
            return NoContent();
        }
    }
}
