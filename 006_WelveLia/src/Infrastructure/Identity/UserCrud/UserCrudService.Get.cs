/*
 * Builds one user's full profile. It loads the user's base columns, then passes a one-element id
 * array to batch helpers that each return per-user lookups of roles, groups, directory data, audit
 * entries and license types, and takes this user's entry from each. Permissions are fetched after
 * the role is known, because they are resolved from a UserDto built from that role. Login
 * providers are read last, and everything is assembled into one UserProfileDto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.Core.Permission;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Interfaces;
using WelveLia.Helpers;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.ActiveDirectory;
using WelveLia.Services.Interfaces.Core.ActiveDirectory.Users;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Interfaces.Core.License;
using WelveLia.ViewModels;
using WelveLia.ViewModels.User;

namespace WelveLia.Infrastructure.Identity.UserCrud;

public partial class UserCrudService : IUserCrudService, IScopedService
{
    public async Task<UserProfileDto?> Get(string id, CancellationToken cancellationToken)
    {
        // An unknown id throws NotFoundException with a localized message instead of returning
        // null.
        var user = await dbContext.Users.Where(p => p.Id == id).Select(p => new { p.Id, p.UserName, p.DisplayName, p.Email, p.PhoneNumber, p.Inactive, p.DateCreated, p.AvatarUrl }).FirstOrDefaultAsync(cancellationToken) ?? throw new NotFoundException(_localizer["UserIsNotFound"]);
        // Wrapping the single id lets this method reuse the helpers that take many ids.
        var ids = new[] { user.Id };
        var userRoleNames = await GetUsersRoleNames(ids, cancellationToken);
        var usersGroupIds = await GetUsersGroupIds(ids, cancellationToken);
        var usersAd = await GetUsersActiveDirectories(ids, cancellationToken);
        var usersAuditLogs = await GetUsersAuditLogs(ids, cancellationToken);
        var userLicenseTypes = await GetUsersActiveLicenseTypes(ids, cancellationToken);
        // First() throws when the user has no role names, and only the first role is used when
        // there are several.
        var roleName = userRoleNames[user.Id].First();
        // Guid.Parse throws a FormatException if the stored id is not in GUID form.
        var userDto = new UserDto(Guid.Parse(user.Id), UserCategory.User, roleName);
        // A user with no directory entry gets a default ActiveDirectoryData, so its fields can be
        // read below without a null check.
        var ad = usersAd.TryGetValue(user.Id, out var a) ? a : new ADHelper.ActiveDirectoryData();
        var permissions = await _permissionService.GetPermissions(userDto, cancellationToken: cancellationToken);
        string? modifiedBy = null;
        DateTime? dateModified = null;
        // With no audit entry, both modified fields stay null.
        if (usersAuditLogs.TryGetValue(user.Id, out var userAuditLogs))
        {
            modifiedBy = userAuditLogs.Item1;
            dateModified = userAuditLogs.Item2;
        }

        // With no active license, this is the default value, and the ?. below turns LicenseType
        // into null.
        var userLicenseType = userLicenseTypes.GetValueOrDefault(user.Id);
        var loginProviders = await dbContext.UserLogins.Where(p => p.UserId == user.Id).Select(p => p.LoginProvider).ToArrayAsync(cancellationToken);
        return new UserProfileDto
        {
            Id = user.Id,
            DisplayName = user.DisplayName,
            Email = user.Email,
            Role = roleName,
            Inactive = user.Inactive,
            Groups = usersGroupIds.TryGetValue(user.Id, out var g) ? g : [],
            IsAd = ad.UsesActiveDirectory,
            AdId = ad.Id,
            AdDirectory = ad.ParentGroup,
            DateCreated = user.DateCreated,
            DateModified = dateModified,
            ModifiedBy = modifiedBy,
            UserName = user.UserName,
            Permissions = permissions,
            LoginProviders = loginProviders,
            AvatarUrl = user.AvatarUrl,
            LicenseType = userLicenseType?.Type.GetEnumDescriptionOrName()
        };
    }
}
