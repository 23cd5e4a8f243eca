using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.SerializationTypes;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services.Groups;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.UserAuth;
using WelveLia.ViewModels.UserGroup;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Shared.Enums;

namespace WelveLia.ApiControllers.Identity;

/// <summary>
/// User groups API.
/// </summary>
[Authorize]
[CheckBlockedTokens]
[BaseLicensedResource]
[Route("api/v0/groups/[action]")]
[Tags("User Groups API")]
[ApiController]
public class UserGroupsApiController : ControllerBase
{
    private readonly PSDatabaseContext _db;
    private readonly IGroupService _groupService;
    private readonly ISecurityAuditService _auditService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IAccessPolicyService _accessPolicyService;

    /// <summary>
    /// Constructor of <see cref="UserGroupsApiController" />.
    /// </summary>
    /// <param name="db">Database context.</param>
    /// <param name="groupService">Group service.</param>
    /// <param name="auditService">Audit service.</param>
    /// <param name="localizer">Localizer.</param>
    /// <param name="accessPolicyService">Access policy service.</param>
    public UserGroupsApiController(PSDatabaseContext db, IGroupService groupService, ISecurityAuditService auditService,
        IStringLocalizer<SharedResource> localizer, IAccessPolicyService accessPolicyService)
    {
        _db = db;
        _groupService = groupService;
        _auditService = auditService;
        _localizer = localizer;
        _accessPolicyService = accessPolicyService;
    }

    /// <summary>
    /// Gets all groups.
    /// </summary>
    /// <returns>Success response.</returns>
    /// <response code="200">
    /// <see cref="UserGroupWithIdViewModel" />
    /// </response>
    /// <response code="401">
    /// User is unauthorized.
    /// <see cref="ErrorResponse" />
    /// </response>
    /// <response code="403">
    /// Can not get user groups due to insufficient permissions.
    /// <see cref="ErrorResponse" />
    /// </response>
    [HttpGet]
    [ActionName("get-all")]
    [ActionAccessByPermission("ModuleAdminSubModulesGroupsPrefixModuleActionsViewKey")]
    [ProducesResponseType(typeof(List<UserGroupWithIdViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IReadOnlyCollection<UserGroupWithIdViewModel>> GetAllUserGroups(CancellationToken cancellationToken)
    {
        var groups = await _groupService.GetList(cancellationToken);
        return groups;
    }

    /// <summary>
    /// Export all user groups to a file
    /// </summary>
    /// <returns>Excel file</returns>
    [HttpGet]
    [ActionName("export")]
    [ActionAccessByPermission("ModuleAdminSubModulesGroupsPrefixModuleActionsViewKey")]
    public async Task<IActionResult> ExportAllUserGroups(CancellationToken cancellationToken)
    {
        var result = await _groupService.ExportList(cancellationToken);
        // The content type is the Open XML spreadsheet type, matching the .xlsx file name.
        return File(result, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "groups.xlsx");
    }

    /// <summary>
    /// Gets specific user group.
    /// </summary>
    /// <param name="id">User group id.</param>
    /// <returns>Success response.</returns>
    /// <response code="200">
    /// <see cref="UserGroupWithIdViewModel" />
    /// </response>
    /// <response code="403">
    /// Can not get user group due to insufficient permissions.
    /// <see cref="ErrorResponse" />
    /// </response>
    [HttpGet]
    [ActionName("{id}")]
    [ActionAccessByPermission("ModuleAdminSubModulesGroupsPrefixModuleActionsEditKey")]
    [ProducesResponseType(typeof(UserGroupWithIdViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetUserGroup([FromRoute] int id)
    {
        Group? group = await _db.Groups.FirstOrDefaultAsync(g => g.Id == id);

        // An unknown id gives 404 with a localized message rather than an empty body.
        if (group is null)
            return NotFound(new ErrorResponse(_localizer["GroupIsNotFound"]));

        var vm = new UserGroupWithIdViewModel { Id = group.Id, Name = group.Name, Description = group.Description };

        return Ok(vm);
    }

    /// <summary>
    /// Create a user group.
    /// </summary>
    /// <param name="groupParameters">Group parameters. Group id does not required.</param>
    /// <returns>Success response.</returns>
    /// <remarks>
    /// Sample request:
    /// <br/>
    /// {
    /// <br/>
    /// "parent_id": 10,
    /// <br/>
    /// "name": "Group name",
    /// <br/>
    /// "description": "Group description",
    /// <br/>
    /// }
    /// </remarks>
    /// <response code="200">
    /// Group was created successfully.
    /// <see cref="SuccessResponse" />
    /// </response>
    /// <response code="403">
    /// Can not create user group due to insufficient permissions.
    /// <see cref="ErrorResponse" />
    /// </response>
    /// <response code="400">
    /// Group was not created successfully.
    /// <see cref="ErrorResponse" />
    /// </response>
    [HttpPost]
    [ActionName("create")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleAdminSubModulesGroupsPrefixModuleActionsEditKey")]
    [ProducesResponseType(typeof(Guid), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> CreateUserGroup(UserGroupViewModel groupParameters)
    {
        var newGroup = new Group
        {
            Name = groupParameters.Name,
            Description = groupParameters.Description
        };

        var entry = _db.Groups.Add(newGroup);
        // The database assigns the id during this save, so entry.Entity.Id and newGroup.Id are
        // only usable after it.
        await _db.SaveChangesAsync();

        var changedParams = new List<ChangedParameterRecord>
        {
            new ChangedParameterRecord { ParameterName = "Name", Value = groupParameters.Name },
            new ChangedParameterRecord { ParameterName = "Description", Value = groupParameters.Description ?? "" }
        };

        // The audit entry is written after the save, so its resource id is the stored id rather
        // than the default zero.
        await _auditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
        {
            Action = SecurityLoggableAction.GroupCreated,
            ActionResult = AuditOperationResult.Success,
            Resource = "user-group",
            ResourceId = entry.Entity.Id.ToString(),
            Payload = new { groupParameters.Name, groupParameters.Description }
        }, CancellationToken.None);

        // Returns 201 with the new id, pointing at the action named "{id}".
        return CreatedAtAction("{id}", new { id = newGroup.Id },
            new SuccessResponse(_localizer["GroupWasCreatedSuccessfully"], newGroup.Id));
    }

    /// <summary>
    /// Update user group.
    /// </summary>
    /// <param name="id">Group id.</param>
    /// <param name="groupParameters">Group name, description.</param>
    /// <returns>Success response.</returns>
    /// <response code="200">
    /// Group was edited successfully.
    /// <see cref="SuccessResponse" />
    /// </response>
    /// <response code="403">
    /// Can not edit user group due to insufficient permissions.
    /// <see cref="ErrorResponse" />
    /// </response>
    /// <response code="400">
    /// Group was not edited successfully.
    /// <see cref="ErrorResponse" />
    /// </response>
    [HttpPut]
    [ActionName("{id}")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleAdminSubModulesGroupsPrefixModuleActionsEditKey")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> UpdateUserGroup([FromRoute] int id, UserGroupViewModel groupParameters)
    {
        var group = await _db.Groups.FirstOrDefaultAsync(g => g.Id == id);

        // A missing id is still audited, with an error result, before the 404 is returned.
        if (group is null)
        {
            await _auditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
            {
                Action = SecurityLoggableAction.GroupEdited,
                ActionResult = AuditOperationResult.Failed,
                Message = "Not found",
                Resource = "user-group",
                ResourceId = id.ToString()
            });
            return NotFound(new ErrorResponse(_localizer["GroupIsNotFound"]));
        }

        var changedParams = new List<ChangedParameterRecord>();

        // String equality is ordinal, so a change of letter case counts, and so does null against
        // an empty string.
        if (group.Name != groupParameters.Name)
        {
            changedParams.Add(new ChangedParameterRecord
            {
                ParameterName = "Name", OldValue = group.Name, NewValue = groupParameters.Name
            });
        }

        if (group.Description != groupParameters.Description)
        {
            changedParams.Add(new ChangedParameterRecord
            {
                ParameterName = "Description", OldValue = group.Description, NewValue = groupParameters.Description
            });
        }

        // Snapshot the old values before the assignments below. The anonymous object holds the old
        // string references, so reassigning the group's properties does not change it; moved below
        // them, it would equal the current value.
        var previousValue = new { @group.Name, @group.Description };

        group.Name = groupParameters.Name;
        group.Description = groupParameters.Description;

        // Update marks every property as modified, so the save writes Name and Description even
        // when neither changed.
        _db.Groups.Update(group);
        await _db.SaveChangesAsync();


        await _auditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
        {
            Action = SecurityLoggableAction.GroupEdited,
            ActionResult = AuditOperationResult.Success,
            Resource = "user-group",
            ResourceId = id.ToString(),
            CurrentValue = new { @group.Name, @group.Description },
            PreviousValue = previousValue
        });
        return Ok(new SuccessResponse(_localizer["GroupWasEditedSuccessfully"], @group.Id));
    }

    /// <summary>
    /// Delete user group.
    /// </summary>
    /// <param name="id">Group id.</param>
    /// <returns>Success response.</returns>
    /// <response code="200">
    /// Group was deleted successfully.
    /// <see cref="SuccessResponse" />
    /// </response>
    /// <response code="403">
    /// Can not delete user group due to insufficient permissions.
    /// <see cref="ErrorResponse" />
    /// </response>
    /// <response code="404">
    /// Group was not deleted successfully.
    /// <see cref="ErrorResponse" />
    /// </response>
    [HttpDelete]
    [ActionName("{id}")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleAdminSubModulesGroupsPrefixModuleActionsEditKey")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> DeleteUserGroup([FromRoute] int id,
        [FromServices] IAccessRulesCommandService accessRulesCommandService,
        CancellationToken cancellationToken)
    {
        // The group may be null here; the name record below falls back to an empty string for that
        // case.
        var group = await _db.Groups.FirstOrDefaultAsync(g => g.Id == id, cancellationToken);

        var changedParams = new List<ChangedParameterRecord>
        {
            new ChangedParameterRecord { ParameterName = "Name", Value = group?.Name ?? "" }
        };

        // Nothing is deleted for an unknown id; the attempt is audited as an error and a 404 is
        // returned.
        if (group is null)
        {
            await _auditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
            {
                Action = SecurityLoggableAction.GroupDeleted,
                ActionResult = AuditOperationResult.Failed,
                Message = "Not found",
                Resource = "user-group",
                ResourceId = id.ToString()
            }, cancellationToken);
            return NotFound(new ErrorResponse(_localizer["GroupIsNotFound"]));
        }

        // Removal is only staged here, so the group delete and the filter cleanup below are
        // written by the single save further down.
        _db.Groups.Remove(group);

        // Delete all related filters
        AccessRule[] accessRules = await _db.AccessRules.ToArrayAsync(cancellationToken);
        // Filters match the group by its id as text. Only rules the policy service reports as
        // changed are marked for update; when it returns false, the access rules are left
        // untouched.
        if (_accessPolicyService.RemoveEqualFiltersByEntityId(accessRules, PolicyFilterType.Group, id.ToString(),
                out var updatedPolicies))
        {
            _db.AccessRules.UpdateRange(updatedPolicies);
        }

        // One save commits the group delete and the rule updates together, so a failure here
        // leaves both unchanged and writes no success audit entry.
        await _db.SaveChangesAsync(cancellationToken);

        await _auditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
        {
            Action = SecurityLoggableAction.GroupDeleted,
            ActionResult = AuditOperationResult.Success,
            Resource = "user-group",
            ResourceId = id.ToString()
        }, cancellationToken);

        // Profiles are told to refresh only after the save and the audit entry, so they read rules
        // that no longer hold filters for this group.
        await accessRulesCommandService.EnsureNotifyToUpdateProfiles(cancellationToken);
        return Ok(new SuccessResponse(_localizer["GroupWasDeletedSuccessfully"]));
    }

}
