/*
 * Manages application roles through ASP.NET Core Identity's RoleManager and UserManager, with
 * direct reads and writes on the EF database context for role claims and access rules. It lists
 * and exports roles, looks them up with or without their permission claims, creates or renames
 * them, syncs their permission claims and deletes them. The create, update and delete paths write
 * a security audit entry on each failure branch before throwing and on success before returning.
 * Permission changes are pushed out through SignalR, and a deleted role's id is stripped from
 * access-rule filters after Identity removes the role.
 */
using WelveLia.Application.Common.Interfaces;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Identity.Roles;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Export;
using WelveLia.Export.Excel;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;
using WelveLia.Application.Interfaces.Core.Security;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace WelveLia.Infrastructure.Identity;

public class RoleService : IRoleService, ITransientService
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly RoleManager<ApplicationRole> _roleManager;
    private readonly PSDatabaseContext _db;
    private readonly ICurrentUser _currentUser;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly SignalRService _signalRService;
    private readonly IAccessPolicyService _accessPolicyService;
    private readonly ISecurityAuditService _securityAuditService;

    public RoleService(
        UserManager<ApplicationUser> userManager,
        RoleManager<ApplicationRole> roleManager,
        PSDatabaseContext db,
        ICurrentUser currentUser,
        IStringLocalizer<SharedResource> localizer,
        SignalRService signalRService,
        IAccessPolicyService accessPolicyService,
        ISecurityAuditService securityAuditService)
    {
        _userManager = userManager;
        _roleManager = roleManager;
        _db = db;
        _currentUser = currentUser;
        _localizer = localizer;
        _signalRService = signalRService;
        _accessPolicyService = accessPolicyService;
        _securityAuditService = securityAuditService;
    }

    public async Task<IReadOnlyCollection<RoleGetDto>> GetListAsync(CancellationToken cancellationToken)
    {
        // All roles are loaded into memory first, because the projection below calls the
        // localizer, which cannot be turned into SQL.
        var roles = await _roleManager.Roles.ToArrayAsync(cancellationToken);

        // The first DTO argument flags roles whose name is in PSRoles.DefaultRoles. The role name
        // doubles as the localizer key, so a role with no translation shows its raw name. Sorting
        // happens in memory on the projected Code.
        return roles.Select(s => new RoleGetDto(PSRoles.DefaultRoles.Contains(s.Name), s.Id, _localizer[s.Name],
            s.Name, s.Description)).OrderBy(o => o.Code).ToList();
    }

    public async Task<byte[]> ExportList(CancellationToken cancellationToken = default)
    {
        // Reusing GetListAsync gives the export the same rows and order as the list view.
        var roles = await GetListAsync(cancellationToken);
        var headers = new List<ExcelSheetTableHeaderDto>
        {
            new(_localizer["Name"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String),
            new(_localizer["Description"], DocumentFormat.OpenXml.Spreadsheet.CellValues.String)
        };

        // Each row holds Name then Description, matching the order of the two headers above.
        var sheet = new ExcelSheetDataDto(_localizer["Roles"], headers,
            roles.Select(p => new Collection<object> {p.Name, p.Description}).ToList(), null);

        var exporter = new DataExporter(PsFileFormat.Excel, sheet);
        var file = await exporter.GetFileByteArray();

        // The audit entry is written only after the file bytes are produced, so an export that
        // throws leaves no success record.
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Export,
            ActionResult = AuditOperationResult.Success,
            Resource = "Role",
            Message = "xlsx"
        }, cancellationToken);

        return file;
    }

    public bool Exists(string roleName, string excludeId)
    {
        // The query compares the stored Name rather than NormalizedName, so case handling depends
        // on the database collation. excludeId lets an update check for a clash with other roles
        // while ignoring the role being edited.
        return _db.Roles.Any(x => x.Name == roleName && x.Id != excludeId);
    }

    public async Task<RoleViewModel> GetByIdAsync(string id)
    {
        // SingleOrDefaultAsync throws if more than one row matches, and returns null for no match,
        // which is turned into NotFoundException below.
        var role = await _db.Roles.SingleOrDefaultAsync(x => x.Id == id);

        if (role is null)
            throw new NotFoundException(_localizer["Role Not Found"]);

        // Code and Name are both filled from the role name.
        return new RoleViewModel
        {
            Id = role.Id,
            Code = role.Name!,
            Name = role.Name!,
            Description = role.Description
        };
    }

    public async Task<RoleViewModel> GetByIdWithPermissionsAsync(string roleId, CancellationToken cancellationToken)
    {
        var role = await GetByIdAsync(roleId);

        // Only claims of type "permission" are read, straight from the context, so claims of other
        // types on the role are not shown.
        role.Permissions = await _db.RoleClaims
            .Where(c => c.RoleId == roleId && c.ClaimType == "permission")
            .Select(c => c.ClaimValue)
            .ToListAsync(cancellationToken);

        // Each dotted value is split, each segment is localized on its own, and the parts are
        // rejoined. For example, "Roles.View" becomes the translation of "Roles", a dot, then the
        // translation of "View". The result is display text, not the raw claim values that
        // UpdatePermissionsAsync compares against.
        role.Permissions = role.Permissions.Select(x =>
        {
            return string.Join('.', x.Split('.').Select(l => _localizer[l].ToString()));
        }).ToList();

        return role;
    }

    public async Task<(string, string)> CreateOrUpdateAsync(CreateOrUpdateRoleRequest request)
    {
        // A null or empty Id selects the create branch, and any other Id selects the update
        // branch.
        if (string.IsNullOrEmpty(request.Id))
        {
            var role = new ApplicationRole(request.Name, request.Description);
            // Identity's role validation runs inside CreateAsync, so a rejected name comes back as
            // a failed result rather than an exception.
            var result = await _roleManager.CreateAsync(role);
            if (!result.Succeeded)
            {
                await _securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
                {
                    Action = LoggableAction.Create,
                    ActionResult = AuditOperationResult.Failed,
                    Resource = "Role",
                    Message = "Create role failed"
                });
                throw new InternalServerException(_localizer["Create role failed"],
                    result.GetErrors(_localizer));
            }

            var createMessage = $"Role {role.Name} Created";
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Create,
                ActionResult = AuditOperationResult.Success,
                Resource = "Role",
                ResourceId = role.Id,
                Message = createMessage,
                Payload = new { RequestName = request.Name }
            });
            // The tuple element names are dropped by the (string, string) return type. Callers get
            // the message first and the id second.
            return (Message: createMessage, Id: role.Id);
        }
        else
        {
            var role = await _roleManager.FindByIdAsync(request.Id);

            if (role is null)
            {
                await _securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
                {
                    Action = LoggableAction.Update,
                    ActionResult = AuditOperationResult.Failed,
                    Resource = "Role",
                    ResourceId = request.Id,
                    Message = "Role not found"
                });
                throw new NotFoundException(_localizer["Role Not Found"]);
            }

            // Default roles cannot be renamed, and the refusal is audited before the
            // ConflictException.
            if (PSRoles.IsDefault(role.Name!))
            {
                var message = $"Not allowed to modify {role.Name} role";
                await _securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
                {
                    Action = LoggableAction.Update,
                    ActionResult = AuditOperationResult.Failed,
                    Resource = "Role",
                    ResourceId = role.Id,
                    Message = message,
                    Payload = new { RoleName = role.Name }
                });
                throw new ConflictException(message);
            }

            // The old values are captured before mutation so the audit message can show both the
            // initial and the new name and description.
            var oldName = role.Name;
            var oldDescription = role.Description;
            role.Name = request.Name;
            // The normalized name is set with an upper-invariant transform so it stays in step
            // with the new Name.
            role.NormalizedName = request.Name.ToUpperInvariant();
            role.Description = request.Description;

            var result = await _roleManager.UpdateAsync(role);
            if (!result.Succeeded)
            {
                await _securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
                {
                    Action = LoggableAction.Update,
                    ActionResult = AuditOperationResult.Failed,
                    Resource = "Role",
                    ResourceId = role.Id,
                    Message = "Update role failed"
                });
                throw new InternalServerException(_localizer["Update role failed"],
                    result.GetErrors(_localizer));
            }

            var parameterNameLocalized = _localizer["ParameterName"];
            var parameterDescriptionLocalized = _localizer["ParameterDescription"];
            var initialValueLocalized = _localizer["InitialValue"];
            var newValueLocalized = _localizer["NewValue"];
            // The message lists the name and then the description, each followed by its initial
            // and new value on separate lines.
            var updateMessage =
                $"{parameterNameLocalized}\n{initialValueLocalized}: {oldName}\n{newValueLocalized}: {role.Name}\n{parameterDescriptionLocalized}\n{initialValueLocalized}: {oldDescription}\n{newValueLocalized}: {role.Description}";
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = "Role",
                ResourceId = role.Id,
                Message = updateMessage,
                Payload = new { RoleName = role.Name }
            });
            // The localized format string takes the role name, with an empty string substituted
            // when it is null.
            return (Message: _localizer["Role {0} Updated", role.Name ?? ""], Id: role.Id);
        }
    }

    public async Task<string> UpdatePermissionsAsync(UpdateRolePermissionsRequest request,
        CancellationToken cancellationToken)
    {
        var role = await _roleManager.FindByIdAsync(request.RoleId);

        if (role is null)
            throw new NotFoundException(_localizer["Role Not Found"]);

        // Only the exact name "Admin" is blocked here, unlike the PSRoles.IsDefault check used in
        // update and delete, so other default roles can have their permissions changed.
        if (role.Name == "Admin")
            throw new ConflictException(_localizer["Not allowed to modify Permissions for this Role."]);

        // Get all permissions
        var currentClaims = await _roleManager.GetClaimsAsync(role);

        // Remove permissions that are no longer selected
        foreach (var claim in currentClaims.Where(c => !request.Permissions.Any(p => p == c.Value)))
        {
            // GetClaimsAsync returns claims of every type, and matching is on value alone. Each
            // removal is its own Identity call, so a failure throws mid-loop with earlier removals
            // already applied and no additions made.
            var result = await _roleManager.RemoveClaimAsync(role, claim);
            if (!result.Succeeded)
                throw new InternalServerException(_localizer["Update permissions failed."],
                    result.GetErrors(_localizer));
        }

        // Add all permissions that were not previously selected
        foreach (var claim in request.Permissions.Where(c => !currentClaims.Any(p => p.Value == c)))
        {
            // Null or empty entries in the request are skipped. currentClaims is a snapshot, so a
            // value repeated in the request passes the filter each time and is added once per
            // occurrence.
            if (!string.IsNullOrEmpty(claim))
            {
                // The claim is added through the context rather than RoleManager, which lets
                // CreatedBy be filled from the current user's id.
                _db.RoleClaims.Add(new ApplicationRoleClaim
                {
                    RoleId = role.Id,
                    ClaimType = "permission",
                    ClaimValue = claim,
                    CreatedBy = _currentUser.GetUserId().ToString(),
                });
                // Changes are saved once per added claim, so a failure partway keeps the claims
                // saved before it.
                await _db.SaveChangesAsync(cancellationToken);
            }
        }

        // The notification is sent only after all removals and additions succeed, and it is keyed
        // by role name.
        await _signalRService.SettingsRolePermissionChangeEvent(role.Name!, cancellationToken);

        return _localizer["Permissions Updated."];
    }


    public async Task<string> DeleteAsync(string id)
    {
        // The guards run in order: the role must exist, must not be a default role, and must have
        // no users. Each refusal is audited and then thrown.
        var role = await _roleManager.FindByIdAsync(id);

        if (role is null)
        {
            await _securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Delete,
                ActionResult = AuditOperationResult.Failed,
                Resource = "Role",
                ResourceId = id,
                Message = "Role not found"
            });
            throw new NotFoundException(_localizer["Role Not Found"]);
        }

        if (PSRoles.IsDefault(role.Name!))
        {
            var message = $"Not allowed to delete {role.Name} Role";
            await _securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Delete,
                ActionResult = AuditOperationResult.Failed,
                Resource = "Role",
                ResourceId = role.Id,
                Message = message,
                Payload = new { RoleName = role.Name }
            });
            throw new ConflictException(message);
        }

        // Any user still assigned blocks deletion, so users must be moved off the role before it
        // can be removed.
        var usersInRoles = await _userManager.GetUsersInRoleAsync(role.Name!);
        if (usersInRoles.Count > 0)
        {
            var message = $"Not allowed to delete {role.Name} Role as it is being used";
            await _securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Delete,
                ActionResult = AuditOperationResult.Failed,
                Resource = "Role",
                ResourceId = role.Id,
                Message = message,
                Payload = new { RoleName = role.Name }
            });
            throw new ConflictException(message);
        }

        // Identity deletes the role before access rules are touched. If the rule update below
        // fails, the role is already gone.
        var deleteResult = await _roleManager.DeleteAsync(role);
        if (!deleteResult.Succeeded)
        {
            await _securityAuditService.LogWarning(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Delete,
                ActionResult = AuditOperationResult.Failed,
                Resource = "Role",
                ResourceId = role.Id,
                Message = "Delete role failed"
            });
            throw new InternalServerException(_localizer["Delete role failed"],
                deleteResult.GetErrors(_localizer));
        }
        // Every access rule is loaded, and the policy service removes Role-type filters equal to
        // the deleted id. Only when it reports changes are the edited rules written back.
        var accessRules = await _db.AccessRules.ToArrayAsync();
        if (_accessPolicyService.RemoveEqualFiltersByEntityId(accessRules, PolicyFilterType.Role, id, out var rulesToEdit))
        {
            _db.AccessRules.UpdateRange(rulesToEdit);
            await _db.SaveChangesAsync();
        }

        // The message uses the name from the in-memory role object, which is still available after
        // deletion.
        var deleteMessage = $"Role {role.Name} Deleted";
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Delete,
            ActionResult = AuditOperationResult.Success,
            Resource = "Role",
            ResourceId = id,
            Message = deleteMessage,
            Payload = new { RoleName = role.Name }
        });
        return deleteMessage;
    }
}
