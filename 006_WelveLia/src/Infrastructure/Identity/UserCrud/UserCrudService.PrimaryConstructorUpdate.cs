/*
 * Applies an edit to an existing user account. It validates the DTO, checks the email, loads the
 * user and resolves the requested role, then inside one database transaction copies changed
 * profile fields, group claims and the role onto the user. Each changed value is recorded as an
 * old/new pair, and those pairs become the previous and current values of a single ChangeUser
 * audit entry. The profile notification and the commit run last, so an exception at any earlier
 * step leaves the transaction uncommitted.
 */
using FluentValidation;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.PMM;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Pagination;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.InputModels;
using WelveLia.Models;
using WelveLia.Models.Audit;
using WelveLia.SerializationTypes;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using WelveLia.Shared;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ValidationException = System.ComponentModel.DataAnnotations.ValidationException;

namespace WelveLia.Infrastructure.Identity.UserCrud;

public partial class UserCrudService(
    WelveLiaDbContext db,
    UserManager<ApplicationUser> userManager,
    IValidator<UserUpdateDto> updateUserValidator,
    IStringLocalizer<IApplicationMarker> localizer,
    IUsersService usersService,
    IValidator<UserPasswordChangeDto> changePasswordValidator,
    IAuditTrailsService auditTrailsService,
    ILogger<UserCrudService> logger) : IUserCrudService, IScopedService
{
    /// <summary>
    /// The validator, role manager and access-rules service are supplied by the caller rather than
    /// the constructor; dto carries the full desired state, not a patch, so every field is compared
    /// against the stored user and overwritten when different.
    /// </summary>
    public async Task UpdateUserAsync(string id, UserUpdateDto dto, IValidator<UserUpdateDto> validator,
        RoleManager<ApplicationRole> roleManager,
        IAccessRulesCommandService accessRulesCommandService, CancellationToken cancellationToken)
    {
        await validator.ThrowIfInvalidAsync(dto, logger, cancellationToken);
        
        await usersService.EnsureEmailIsFreeAsync(dto.Email, id, cancellationToken);
        
        // An unknown id ends the call with a NotFoundException carrying the localized message,
        // before any transaction is opened.
        var user = await userManager.Users.FirstOrDefaultAsync(x => x.Id == id, 
                       cancellationToken) 
                   ?? throw new NotFoundException(localizer["UserIsNotFound"]);
            
        var role = await GetRole(dto.Role, roleManager, cancellationToken);

        // The admin account's role is fixed: a request giving it any role name other than Admin is
        // rejected before anything is changed.
        if (user.UserName == ADMIN_USER_NAME && role.Name != "Admin")
        {
            throw new BusinessValidationException("You cannot change the role of the admin user");
        }
            
        List<ChangedParameterRecord> changedInformation = [];


        // Declared with using, so if an exception escapes before CommitAsync the transaction is
        // disposed uncommitted and the role, claim and user writes below are rolled back.
        using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        // A field is logged only when it differs, so an edit that changes nothing leaves the
        // change list empty and the audit entry carries empty dictionaries.
        if (user.Email != dto.Email)
        {
            changedInformation.Add(new() { ParameterName = nameof(user.Email), OldValue = user.Email, NewValue = dto.Email});
            user.Email = dto.Email;
        }

        if (user.UserName != dto.UserName)
        {
            changedInformation.Add(new() { ParameterName = nameof(user.UserName), OldValue = user.UserName, NewValue = dto.UserName });
            user.UserName = dto.UserName;
        }

        if (user.DisplayName != dto.DisplayName)
        {
            changedInformation.Add(new() { ParameterName = nameof(user.DisplayName), OldValue = user.DisplayName, NewValue = dto.DisplayName });
            user.DisplayName = dto.DisplayName;
        }

        if (user.Inactive != dto.Inactive)
        {
            // The bool is stored as text, so the record reads False and True rather than a typed
            // value.
            changedInformation.Add(new() { ParameterName = nameof(user.Inactive), OldValue = user.Inactive.ToString(), NewValue = dto.Inactive.ToString() });
            user.Inactive = dto.Inactive;
        }

        var claimsHelper = new UserClaimsHelper(userManager, user);
        var bindGroupIds = await claimsHelper.GetGroupsClaim();

        // The two-way containment check compares groups as sets: current {a,b} and requested {b,a}
        // count as unchanged, while {a} against {a,b} triggers the update.
        if (dto.Groups.Any(gr => !bindGroupIds.Contains(gr)) || bindGroupIds
                .Any(gr => !dto.Groups.Contains(gr)))
        {
            // Group existence is checked only when the set actually changes, before the claim is
            // rewritten.
            await EnsureGroupsExist(dto.Groups, cancellationToken);
            
            changedInformation.Add(new ChangedParameterRecord
            {
                ParameterName = nameof(UserUpdateDto.Groups),
                OldValue = string.Join(",", bindGroupIds),
                NewValue = string.Join(",", dto.Groups)
            });
            await claimsHelper.UpdateGroupsClaim(dto.Groups.ToList());
        }
        
        // Role edits are skipped for the admin account; with the earlier check, its role stays
        // Admin.
        if (user.UserName != ADMIN_USER_NAME)
        {
            var userRoles = await userManager.GetRolesAsync(user);
            // Only the first assigned role is compared: current Viewer against requested Editor
            // removes Viewer and adds Editor, while a user with no role simply gets the requested
            // one.
            var userRole = userRoles.FirstOrDefault();
            if (userRole is null || userRole != role.Name)
            {
                changedInformation.Add(new ChangedParameterRecord { ParameterName = "Role", OldValue = userRole ?? string.Empty, NewValue = role.Name! });
                if (userRole is not null)
                {
                    await userManager.RemoveFromRoleAsync(user, userRole);
                }

                await userManager.AddToRoleAsync(user, role.Name!);
            }
        }

        // Persists the field edits; Identity errors are joined into one ValidationException
        // message, which also leaves the transaction uncommitted.
        var result = await userManager.UpdateAsync(user);

        if (!result.Succeeded)
        {
            throw new ValidationException(string.Join(", ", result.Errors.Select(s => s.Description)));
        }

        // Each ParameterName is added at most once above, so ToDictionary never meets a duplicate
        // key.
        var arguments = new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.ChangeUser,
            ActionResult = AuditOperationResult.Success,
            Resource = "User",
            ResourceId = id,
            CurrentValue = changedInformation.ToDictionary(p => p.ParameterName, p => p.NewValue),
            PreviousValue = changedInformation.ToDictionary(p => p.ParameterName, p => p.OldValue)
        };
        await auditTrailsService.LogInfo(arguments, cancellationToken);

        // Runs before the commit, so a failure here also leaves the user update uncommitted.
        await accessRulesCommandService.EnsureNotifyToUpdateProfiles(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
