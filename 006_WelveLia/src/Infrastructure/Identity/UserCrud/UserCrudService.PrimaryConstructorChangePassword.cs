/*
 * Changes a user's password, either by that user supplying their current password or by another
 * user holding the "Admin" role through a reset token. The primary constructor captures the
 * identity, database, localization, clock, security-log and current-user services shared across
 * the partial class. Input is validated and both users are loaded, then permissions are checked,
 * the password is applied through UserManager, the password-related claims are updated, and a
 * security log entry records the change.
 */
using FluentValidation;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Extensions;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Infrastructure.Constants;
using WelveLia.Infrastructure.Security.Audit;
using WelveLia.Common.Interfaces;
using WelveLia.InputModels;
using WelveLia.Models.Audit;

namespace WelveLia.Infrastructure.Identity.UserCrud;

/// <summary>
///     Service for working with the User Crud
/// </summary>
/// <param name="userManager">
///     <see cref="UserManager{TUser}"/>
/// </param>
/// <param name="applicationDbContext">
///     <see cref="ApplicationDbContext"/>
/// </param>
/// <param name="localizer">
///     <see cref="IStringLocalizer{T}"/>
/// </param>
/// <param name="dateTime">
///     <see cref="IDateTimeService"/>
/// </param>
/// <param name="securityLogService">
///     <see cref="ISecurityLogService"/>
/// </param>
/// <param name="currentUserService">
///     <see cref="ICurrentUserService"/>
/// </param>
public partial class UserCrudService(
    UserManager<ApplicationUser> userManager,
    ApplicationDbContext applicationDbContext,
    IStringLocalizer<UserCrudService> localizer,
    IDateTimeService dateTime,
    ISecurityLogService<SecurityLoggableAction> securityLogService,
    ICurrentUserService currentUserService)
    : IUserCrudService, IScopedService
{
    public async Task ChangePasswordAsync(string changedToUserId, string changedByUserId,
        IValidator<UserPasswordChangeDto> validator, UserPasswordChangeDto dto, CancellationToken cancellationToken)
    {
        // Validation runs before any database lookup, so malformed input fails without querying
        // users.
        await validator.ThrowIfInvalidAsync(dto, localizer, cancellationToken);

        var user = await applicationDbContext.Users.FirstOrDefaultAsync(x => x.Id == changedToUserId, cancellationToken)
                   ?? throw new NotFoundException(localizer["UserIsNotFound"]);

        var changedByUser = await applicationDbContext.Users
                                .FirstOrDefaultAsync(x => x.Id == changedByUserId, cancellationToken)
                            ?? throw new NotFoundException(localizer["UserIsNotFound"]);

        // isAdmin stays false whenever a user changes their own password, so an admin changing
        // their own password still follows the current-password path and is logged as
        // UserPasswordChanged.
        var isAdmin = false;

        // Changing someone else's password requires the acting user to have the "Admin" role,
        // checked by exact name; otherwise AccessValidationException is thrown.
        if (changedByUserId != changedToUserId)
        {
            var roles = await userManager.GetRolesAsync(changedByUser);

            isAdmin = roles.Contains("Admin");

            if (!isAdmin)
            {
                throw new AccessValidationException();
            }
        }
        else
        {
            // The current password is required here because the non-admin branch passes it to
            // UserManager.ChangePasswordAsync, and the null-forgiving operator there relies on
            // this check.
            if (string.IsNullOrEmpty(dto.CurrentPassword))
            {
                throw new BusinessValidationException("Current password is required");
            }
        }

        var action = isAdmin
            ? SecurityLoggableAction.UserPasswordChangedByAdmin
            : SecurityLoggableAction.UserPasswordChanged;

        // A true result means the new password already matches the stored one, so the request is
        // rejected as unchanged.
        var passwordCheckResult = await userManager.CheckPasswordAsync(user, dto.Password);

        if (passwordCheckResult)
        {
            throw new BusinessValidationException(localizer["NewPasswordCannotBeSame"]);
        }

        // An unconfirmed email blocks both the self and admin paths.
        var isEmailConfirmed = await userManager.IsEmailConfirmedAsync(user);

        if (!isEmailConfirmed)
        {
            throw new InvalidOperationException(localizer["NotConfirmedEmail"]);
        }

        IdentityResult result;

        if (!isAdmin)
        {
            result = await userManager.ChangePasswordAsync(user, dto.CurrentPassword!, dto.Password);
        }
        else
        {
            // The reset token is generated and consumed immediately, which lets an admin set the
            // password without knowing the current one.
            var token = await userManager.GeneratePasswordResetTokenAsync(user);

            result = await userManager.ResetPasswordAsync(user, token, dto.Password);
        }

        if (!result.Succeeded)
        {
            // Identity errors are joined into one message, e.g. two errors "A" and "B" become "A,
            // B".
            throw new BusinessValidationException(string.Join(", ", result.Errors.Select(s => s.Description)));
        }

        var claimsHelper = new UserClaimsHelper(userManager, user);

        // Claims are only updated after the password change succeeded, storing whether the user
        // must change the password at next login and the change time from the injected clock.
        await claimsHelper.UpdatePassChangeRequiredClaim(dto.ForceChangeOnLogin);

        await claimsHelper.UpdateLastPasswordChangeDateClaim(dateTime.UtcNow);

        // The log payload carries only the user name, never the password values.
        await securityLogService.LogWarning(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = action,
            ActionResult = AuditOperationResult.Success,
            Resource = "User",
            ResourceId = user.Id,
            Message = "params hidden for security reasons",
            Payload = new
            {
                user.UserName
            }
        }, cancellationToken);
    }
}
