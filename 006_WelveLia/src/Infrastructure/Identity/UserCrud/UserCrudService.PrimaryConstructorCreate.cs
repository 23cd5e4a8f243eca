/*
 * Creates an identity user from a create request inside one database transaction. The request is
 * validated, the email is checked as unused and the role is looked up before anything is written.
 * Then the user, its role, a password-change claim and, when requested, group claims and an Active
 * Directory login and claim are added in turn. Any failed Identity result throws before commit.
 * After saving and writing a security audit entry, the transaction commits, an auto-link is
 * attempted and the new user's id is returned.
 */
using FluentValidation;
using Microsoft.AspNetCore.Identity;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Specifications.Identity;
using WelveLia.InputModels;
using WelveLia.Models.Audit;
using WelveLia.Models.Identity.Requests;
using WelveLia.Shared;
using WelveLia.Shared.Extensions;

namespace WelveLia.Infrastructure.Identity.UserCrud;

public partial class UserCrudService : IUserCrudService, IScopedService
{
    public async Task<string> Create(
        IValidator<UserCreateDto> validator,
        UserCreateDto dto,
        RoleManager<ApplicationRole> roleManager,
        CancellationToken cancellationToken)
    {
        // These checks run before the transaction opens, so a rejected request never starts one.
        await validator.ThrowIfInvalidAsync(dto, Localizer, cancellationToken);

        await EmailChecker.EnsureEmailIsFreeAsync(dto.Email, null, cancellationToken);

        var role = await GetRole(dto.Role, roleManager, cancellationToken);

        // The email is marked confirmed at creation, so no confirmation step is needed for users
        // created this way.
        var user = new ApplicationUser
        {
            UserName = dto.UserName,
            DisplayName = dto.DisplayName,
            Email = dto.Email,
            DateCreated = DateTimeProvider.UtcNow,
            Inactive = dto.Inactive,
            EmailConfirmed = true
        };

        // Any exception thrown before CommitAsync disposes this transaction uncommitted, so EF
        // Core rolls back the work done on this context.
        using var tx = await DbContext.Database.BeginTransactionAsync(cancellationToken);

        var createResult = await userManager.CreateAsync(user, dto.Password);

        if (!createResult.Succeeded)
        {
            // This is fully qualified because FluentValidation, which is imported here, also
            // declares a ValidationException. Errors are joined with a comma, so errors "A" and
            // "B" give "A, B".
            throw new System.ComponentModel.DataAnnotations.ValidationException(
                string.Join(", ", createResult.Errors.Select(s => s.Description)));
        }

        var rolesResult = await userManager.AddToRoleAsync(user, role.Name!);

        if (!rolesResult.Succeeded)
        {
            throw new BusinessValidationException(string.Join(", ",
                rolesResult.Errors.Select(s => s.Description)));
        }

        // One helper serves the password-change, group and Active Directory claims for the same
        // user.
        var claimsHelper = new UserClaimsHelper(userManager, user);

        var requirePassChangeAddResult =
            await claimsHelper.AddPassChangeRequiredClaim(dto.ForceChangeOnLogin);

        if (!requirePassChangeAddResult.Succeeded)
        {
            throw new BusinessValidationException(string.Join(", ",
                requirePassChangeAddResult.Errors.Select(s => s.Description)));
        }

        if (dto.Groups.NotEmpty())
        {
            // Group existence is checked only when groups were supplied.
            await EnsureGroupsExist(dto.Groups, cancellationToken);

            var groupsAddResult =
                await claimsHelper.AddGroupsClaim(dto.Groups);

            if (!groupsAddResult.Succeeded)
            {
                throw new BusinessValidationException(string.Join(", ",
                    groupsAddResult.Errors.Select(s => s.Description)));
            }
        }

        if (dto.UseActiveDirectoryAuthentication)
        {
            var adName = dto.ActiveDirectoryUserName;

            // The SID is the provider key and the AD user name is the display name of the external
            // login.
            var adIdResult =
                await userManager.AddLoginAsync(user, new UserLoginInfo("Active Directory",
                    dto.ActiveDirectoryUserSid, adName));

            if (!adIdResult.Succeeded)
            {
                throw new BusinessValidationException(string.Join(", ",
                    adIdResult.Errors.Select(s => s.Description)));
            }

            var adUseResult =
                await claimsHelper.AddActiveDirectoryAuthClaim(dto.UseActiveDirectoryAuthentication);

            if (!adUseResult.Succeeded)
            {
                throw new BusinessValidationException(string.Join(", ",
                    adUseResult.Errors.Select(s => s.Description)));
            }
        }

        await DbContext.SaveChangesAsync(cancellationToken);

        // The audit entry is written before commit, so a failure here also discards the new user.
        await SecurityAudit.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.EditUser,
            ActionResult = AuditOperationResult.Success,
            Resource = "User",
            ResourceId = user.Id,
            Payload = new
            {
                UserName = dto.UserName,
                DisplayName = dto.DisplayName,
                Email = dto.Email ?? string.Empty,
                dto.Role,
                Groups = dto.Groups == null ? string.Empty : string.Join(", ", dto.Groups),
                dto.ForceChangeOnLogin
            }
        }, cancellationToken);

        await tx.CommitAsync(cancellationToken);

        // This runs after commit, outside the transaction, so its outcome cannot undo the created
        // user.
        await TryAutoLinkBestEffortAsync(user, cancellationToken);

        return user.Id;
    }
}
