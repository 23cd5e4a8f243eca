/*
 * Decides the licensed-resource requirement. It resolves the signed-in user's name to an id, then
 * asks the license checker whether that id holds the required license type. It then succeeds the
 * requirement or fails it with the reason License.
 */
using Microsoft.AspNetCore.Authorization;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Services.Interfaces;
using System.Threading.Tasks;

namespace WelveLia.Infrastructure.Auth.Policies;

public class LicenseAuthorizationHandler : AuthorizationHandler<LicensedRequirement>
{
    private IUsersService _userService;
    private ILicenseCheckerService _licenseService;

    public LicenseAuthorizationHandler(IUsersService userService, ILicenseCheckerService licenseCheckerService)
    {
        _userService = userService;
        _licenseService = licenseCheckerService;
    }

    protected override async Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        LicensedRequirement requirement)
    {
        var username = context.User.Identity?.Name;

        if (string.IsNullOrWhiteSpace(username))
            context.Fail(new AuthorizationFailureReason(this, "Unauthorized"));

        var currentUserId = await _userService.GetUserIdByName(username);
        // The license type comes from the requirement, so one handler serves both the edit and the
        // professional policies.
        var isLicensedUser = await _licenseService.IsLicensed(currentUserId, requirement.LicenseType);

        if (isLicensedUser)
        {
            context.Succeed(requirement);
        }
        else
        {
            context.Fail(new AuthorizationFailureReason(this, "License"));
        }
    }
}
