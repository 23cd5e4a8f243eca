/*
 * Handles user administration on the identity store and the shared database context: spreadsheet
 * export, paged search, profile lookups, create, update, password change and delete. Read paths
 * load users first, then enrich them in batches through private helpers that return dictionaries
 * keyed by user id (group claims, role names, Active Directory data, active licence, last audit
 * entry), and merge the results in memory. Write paths validate first, then do their writes, audit
 * entry and commit inside one transaction begun on the context. Follow-up work (employee auto-link
 * after create, licence telemetry after delete) runs only after the commit. The user named by
 * ADMIN_USER_NAME is protected: its role is pinned and it cannot be deleted.
 */
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels;
using WelveLia.Resources;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Shared.Models;
using WelveLia.ViewModels.Paginator;
using WelveLia.Shared.Extensions;
using ClosedXML.Excel;
using FluentValidation;
using Mapster;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.Tokens;
using WelveLia.ViewModels.User;
using WelveLia.AI.Services.Identity;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using ActiveDirectoryData = WelveLia.Helpers.ADHelper.ActiveDirectoryData;
using WelveLia.Extensions;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Models.Audit;
using WelveLia.Shared.Enums;
using WelveLia.Domain.Core.Telemetry.Enums;

namespace WelveLia.Infrastructure.Identity.UserCrud;
public partial class UserCrudService : IUserCrudService, IScopedService
{
    /// <summary>
    /// Identity operations (create, roles, logins, passwords) go through this manager, while bulk
    /// reads and transactions use _dbContext.
    /// </summary>
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly PSDatabaseContext _dbContext;
    private readonly IDateTimeProvider _dateTimeProvider;
    private readonly ISecurityAuditService _securityAuditService;
    private readonly IAccessEvaluationService _accessEvaluation;
    private readonly ILogger<UserCrudService> _logger;
    private readonly IStringLocalizer<WelveLia.SharedResource> _localizer;
    private readonly IUserEmployeeLinkService _userEmployeeLinkService;
    private readonly IUsersService _usersService;
    private readonly ILicenseTelemetryRecorder _licenseTelemetryRecorder;

    /// <summary>
    /// Update and Delete compare against this with ==, which is case-sensitive, while
    /// TryAutoLinkBestEffortAsync ignores case.
    /// </summary>
    private const string ADMIN_USER_NAME = "admin";

    /// <summary>
    /// Only stores the injected dependencies; no work is done until a method is called.
    /// </summary>
    public UserCrudService(
        UserManager<ApplicationUser> userManager,
        PSDatabaseContext dbContext,
        IDateTimeProvider timeProvider,
        ISecurityAuditService securityAuditService,
        IAccessEvaluationService accessEvaluation,
        ILogger<UserCrudService> logger,
        IStringLocalizer<WelveLia.SharedResource> localizer,
        IUserEmployeeLinkService userEmployeeLinkService,
        IUsersService usersService,
        ILicenseTelemetryRecorder licenseTelemetryRecorder)
    {
#pragma warning disable CS8601 // Possible null reference assignment.
        _userManager = userManager;
#pragma warning restore CS8601 // Possible null reference assignment.
        _dbContext = dbContext;
        _dateTimeProvider = timeProvider;
        _securityAuditService = securityAuditService;
        _accessEvaluation = accessEvaluation;
        _logger = logger;
        _localizer = localizer;
        _userEmployeeLinkService = userEmployeeLinkService;
        _usersService = usersService;
        _licenseTelemetryRecorder = licenseTelemetryRecorder;
    }

    /// <summary>
    /// Builds an .xlsx workbook with one header row and one row per user in the database, and
    /// returns its bytes.
    /// </summary>
    public async Task<byte[]> ExportToExcel(CancellationToken cancellationToken = default)
    {
        var users = await _dbContext.Users
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);
        var usersIds = users.Select(p => p.Id).ToArray();
        // All enrichment lookups get the full id list, so each runs as a single query instead of
        // one query per user.
        var groupsIds = await GetUsersGroupIds(usersIds, cancellationToken);
        // Group names are fetched once, for the distinct union of every user's group ids.
        var distinctGroupIds = groupsIds.Values.SelectMany(p => p).Distinct();
        var groups = await _dbContext.Groups
            .Where(p => distinctGroupIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToArrayAsync(cancellationToken);
        var usersRolesNames = await GetUsersRoleNames(usersIds, cancellationToken);
        var licenseTypes = await GetUsersActiveLicenseTypes(usersIds, cancellationToken);
        var activeDirectories = await GetUsersActiveDirectories(usersIds, cancellationToken);

        // The sheet is named after the entity type, so its tab reads "ApplicationUser".
        var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add(nameof(ApplicationUser));
        int y = 1;

        // Формируем заголовок таблицы
        string[] headers = ["UserName", "DisplayName", "Email", "DateCreated", "UserType", "Deactivated", "Role", "Groups", "LicenseType", "Blocked", "LoginsCount"];
        // ClosedXML cells are 1-based, hence h + 1; header keys are shown through the localizer,
        // and the data columns below must keep the same order.
        for (int h = 0; h < headers.Length; h++)
            worksheet.Cell(y, h + 1).SetValue((string)_localizer[headers[h]]);

        for (int i = 0; i < users.Length; i++)
        {
            int x = 1;
            var usersRow = users[i];
            // The join keeps the order of the user's group ids and drops ids with no matching
            // group row.
            var groupNames = groupsIds.GetValueOrDefault(usersRow.Id, []).Join(groups, p => p, p => p.Id, (_, p) => p.Name);
            var roleNames = usersRolesNames.GetValueOrDefault(usersRow.Id, []);
            // GetUsersActiveDirectories adds an entry for every requested id; the fallback yields
            // a default, non-directory record.
            var ad = activeDirectories.GetValueOrDefault(usersRow.Id) ?? new ActiveDirectoryData();

            y++;
            worksheet.Cell(y, x++).SetValue(usersRow.UserName);
            worksheet.Cell(y, x++).SetValue(usersRow.DisplayName);
            worksheet.Cell(y, x++).SetValue(usersRow.Email);
            // Stored time is converted to server local time and formatted with the current
            // culture; a null date leaves the cell without text.
            worksheet.Cell(y, x++).SetValue(usersRow.DateCreated?.ToLocalTime().ToString());
            // Directory users show the first entry of their group hierarchy, which can be null;
            // all others show the literal "User".
            worksheet.Cell(y, x++).SetValue(ad.UsesActiveDirectory ? ad.ParentGroup : "User");
            worksheet.Cell(y, x++).SetValue(usersRow.Inactive ? "+" : "-");
            worksheet.Cell(y, x++).SetValue(string.Join(", ", roleNames));
            worksheet.Cell(y, x++).SetValue(string.Join(", ", groupNames));
            // Only licences whose block has expired or was never set are found, so a blocked
            // licence gives an empty cell.
            worksheet.Cell(y, x++).SetValue(licenseTypes.TryGetValue(usersRow.Id, out var lt)
                ? lt.LicenseType.GetEnumDescriptionOrName()
                : "");
            // A null LockoutEnd compares as false, so users never locked out show "-".
            worksheet.Cell(y, x++).SetValue(usersRow.LockoutEnd > DateTimeOffset.UtcNow ? "+" : "-");
            // The LoginsCount column is filled from AccessFailedCount.
            worksheet.Cell(y, x++).SetValue(usersRow.AccessFailedCount);
        }

        // ToArray copies the whole buffer whatever the stream position, so no rewind is needed
        // after SaveAs.
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);

        return stream.ToArray();
    }
    
    public async Task<UsersBasePaginator> Search(UserFilterRequest filter, CancellationToken cancellationToken = default)
    {
        // Ordering by user name before paging keeps page contents stable between requests. The
        // search text is matched in the fields the filter turns on.
        var text = filter.SearchText;
        // With text "ann" and every SearchBy flag false, the filter is false for each row and no
        // user matches; an empty or null text returns all users.
        var usersQuery = _dbContext.Users
            .AsNoTracking()
            .OrderBy(p => p.UserName)
            .Where(p => string.IsNullOrEmpty(text)
                || (filter.SearchByUserName && p.UserName!.Contains(text))
                || (filter.SearchByEmail && p.Email!.Contains(text))
                || (filter.SearchByPhoneNumber && p.PhoneNumber!.Contains(text)));

        // The count is taken on the filtered query before paging, so it is the number of matches
        // across all pages.
        int total = await usersQuery.CountAsync(cancellationToken);
        // Paging applies only when CountOnPage is above zero; otherwise every matching user is
        // returned in one list.
        var pagedQuery = filter.Pager.CountOnPage > 0 ? usersQuery.Skip(filter.Pager.Skip).Take(filter.Pager.Take) : usersQuery;
        var users = await pagedQuery
            .Select(p => new UserGetDto { Id = p.Id, UserName = p.UserName, DisplayName = p.DisplayName, Email = p.Email, Inactive = p.Inactive, DateCreated = p.DateCreated })
            .ToListAsync(cancellationToken);
        // Enrichment queries run only for the ids on the current page.
        var userIds = users.Select(p => p.Id!).ToArray();
        var usersLicenses = await GetUsersActiveLicenseTypes(userIds, cancellationToken);
        var groupIds = await GetUsersGroupIds(userIds, cancellationToken);
        var distinctGroupIds = groupIds.Values.SelectMany(p => p).Distinct();
        var groups = await _dbContext.Groups
            .Where(p => distinctGroupIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToArrayAsync(cancellationToken);
        var usersRoleNames = await GetUsersRoleNames(userIds, cancellationToken);
        var activeDirectories = await GetUsersActiveDirectories(userIds, cancellationToken);
        var usersAuditLogs = await GetUsersAuditLogs(userIds, cancellationToken);

        foreach (var userDto in users)
        {
            // The indexer cannot miss, because GetUsersActiveDirectories adds an entry for each
            // requested id.
            var ad = activeDirectories[userDto.Id!];
            userDto.IsAd = ad.UsesActiveDirectory;
            userDto.AdId = ad.Id;
            userDto.AdDirectory = ad.ParentGroup;
            // All role names are kept here, while GetById keeps only the first.
            userDto.AdminRoles = usersRoleNames.GetValueOrDefault(userDto.Id!, []);
            userDto.UserGroups = string.Join(", ", groupIds.GetValueOrDefault(userDto.Id!, []).Join(groups, p => p, p => p.Id, (_, p) => p.Name));
            // Users whose only licence is still blocked keep the DTO defaults for licence type and
            // concurrency.
            if (usersLicenses.TryGetValue(userDto.Id!, out var license))
            {
                userDto.LicenseType = license.LicenseType.GetEnumDescriptionOrName();
                userDto.IsConcurrentLicense = license.IsConcurrent;
            }

            // Users with no audit rows leave ModifiedBy and DateModified unset.
            if (usersAuditLogs.TryGetValue(userDto.Id!, out var log))
            {
                (userDto.ModifiedBy, userDto.DateModified) = log;
            }
        }

        // SortColumn and SortDirection are echoed back, while the query above orders by UserName.
        return new UsersBasePaginator
        {
            TotalCount = total,
            Pager = filter.Pager,
            SearchText = filter.SearchText,
            SortColumn = filter.SortColumn,
            SortDirection = filter.SortDirection,
            Filters = filter.Filters,
            Users = users
        };
    }

    /// <summary>
    /// Полная карточка пользователя: id, login, email, displayName, groups (ids),
    /// license type, role, AD link, last change.
    /// </summary>
    public async Task<UserProfileDto?> GetById(string id, CancellationToken cancellationToken = default)
    {
        // A missing id returns null here, whereas GetByIdLite throws NotFoundException.
        var user = await _dbContext.Users
            .AsNoTracking()
            .Where(p => p.Id == id)
            .Select(p => new UserProfileDto
            {
                Id = p.Id,
                UserName = p.UserName ?? string.Empty,
                DisplayName = p.DisplayName,
                Email = p.Email,
                AvatarUrl = p.AvatarUrl,
                Inactive = p.Inactive,
                DateCreated = p.DateCreated
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (user is null)
        {
            return null;
        }

        var groupIdsLookup = await GetUsersGroupIds([user.Id], cancellationToken);
        // Groups holds group ids, not names; a user without a Groups claim gets an empty array.
        user.Groups = groupIdsLookup.TryGetValue(user.Id, out var arr) ? arr : [];

        var roleNamesLookup = await GetUsersRoleNames([user.Id], cancellationToken);
        // Only the first role name is kept, or null when the user has no role.
        user.Role = roleNamesLookup.TryGetValue(user.Id, out var roles) ? roles.FirstOrDefault() : null;

        // The single-id call always returns an entry for that id, so the indexer is safe.
        var ad = (await GetUsersActiveDirectories([user.Id], cancellationToken))[user.Id];
        user.IsAd = ad.UsesActiveDirectory;
        user.AdId = ad.Id;
        user.AdDirectory = ad.ParentGroup;

        if ((await GetUsersAuditLogs([user.Id], cancellationToken)).TryGetValue(user.Id, out var log))
        {
            (user.ModifiedBy, user.DateModified) = log;
        }

        // Lists the provider name of every external login the user has, for example "Active
        // Directory".
        user.LoginProviders = await _dbContext.UserLogins.Where(p => p.UserId == user.Id).Select(p => p.LoginProvider).ToArrayAsync(cancellationToken);

        var licensesLookup = await GetUsersActiveLicenseTypes([user.Id], cancellationToken);
        if (licensesLookup.TryGetValue(user.Id, out var license))
        {
            user.LicenseType = license.LicenseType.GetEnumDescriptionOrName();
        }

        return user;
    }
    
    /// <summary>
    /// The projection means no user entity is tracked even without AsNoTracking.
    /// </summary>
    public async Task<UserLiteDto> GetByIdLite(string id, CancellationToken cancellationToken = default)
    {
        var userLiteDto = await _dbContext.Users
            .Where(p => p.Id == id)
            .Select(p => new UserLiteDto
            {
                Id = p.Id,
                Name = p.UserName,
                DisplayName = p.DisplayName,
                Email = p.Email,
                AvatarUrl = p.AvatarUrl
            })
            .FirstOrDefaultAsync(cancellationToken);
        
        // A missing user becomes a localized NotFoundException instead of a null result.
        return userLiteDto ?? throw new NotFoundException(_localizer["UserIsNotFound"]);
    }

    public async Task<string> Create(
        UserCreateDto dto,
        IValidator<UserCreateDto> validator,
        RoleManager<ApplicationRole> roleManager,
        CancellationToken cancellationToken = default)
    {
        // Validation and the e-mail and role checks run before anything is written. A failure
        // throws with all errors.
        await validator.ThrowIfInvalidAsync(dto, _logger, cancellationToken);
        // Null is passed as the excluded user id because the new user has no id in the store yet.
        await _usersService.EnsureEmailIsFreeAsync(dto.Email, null, cancellationToken);
        // dto.Role holds a role id; the role name found here is what AddToRoleAsync needs.
        var role = await roleManager.Roles.FirstOrDefaultAsync(x => x.Id == dto.Role, cancellationToken)
                   ?? throw new NotFoundException(_localizer["UserMustHaveRoles"]);

        // E-mail is marked confirmed at creation, and DateCreated is taken in UTC from the
        // injected provider.
        var user = new ApplicationUser
        {
            UserName = dto.UserName,
            Email = dto.Email,
            DisplayName = dto.DisplayName,
            DateCreated = _dateTimeProvider.UtcNow,
            Inactive = dto.Inactive,
            EmailConfirmed = true
        };

        // Any exception before CommitAsync rolls back everything written inside the transaction.
        using var tx = await _dbContext.Database.BeginTransactionAsync(cancellationToken);

        // A null password becomes an empty string, so the identity password validators reject it
        // instead of the call failing on null.
        var result = await _userManager.CreateAsync(user, dto.Password ?? string.Empty);
        if (!result.Succeeded)
        {
            // This step throws the DataAnnotations ValidationException, while the steps below
            // throw BusinessValidationException through ThrowIfFailed.
            throw new System.ComponentModel.DataAnnotations.ValidationException(string.Join(", ", result.Errors.Select(s => s.Description)));
        }

        await ThrowIfFailed(await _userManager.AddToRoleAsync(user, role.Name!));
        var claimsHelper = new UserClaimsHelper(_userManager, user);
        // The password-change-required claim is written for every new user, holding whichever flag
        // value the dto carries.
        await ThrowIfFailed(await claimsHelper.AddPassChangeRequiredClaim(dto.ForceChangeOnLogin));
        // Group ids are checked against the Groups table only when some are given, so a missing
        // group aborts creation before the claim is written.
        if (dto.Groups.Length > 0)
        {
            await EnsureGroupsExist(dto.Groups, cancellationToken);
            await ThrowIfFailed(await claimsHelper.AddGroupsClaim(dto.Groups));
        }

        if (dto.UseActiveDirectoryAuthentication)
        {
            // The provider name "Active Directory" must match the one GetUsersActiveDirectories
            // filters on, or the user would not be shown as a directory user.
            await ThrowIfFailed(await _userManager.AddLoginAsync(user, new UserLoginInfo("Active Directory", dto.ActiveDirectoryUserSid, dto.ActiveDirectoryUserName)));
            await ThrowIfFailed(await claimsHelper.AddActiveDirectoryAuthClaim(true));
        }

        // The audit entry is written before the commit, so it is rolled back together with the
        // user if the commit fails.
        await _securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.UserCreated,
            ActionResult = AuditOperationResult.Success,
            Resource = "User",
            ResourceId = user.Id,
            Payload = new { dto.UserName, dto.DisplayName, Email = dto.Email ?? string.Empty, dto.Role, Groups = string.Join(", ", dto.Groups), dto.ForceChangeOnLogin }
        }, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        // Runs after the commit; its failures are only logged, and the new id is returned either
        // way.
        await TryAutoLinkBestEffortAsync(user, cancellationToken);
        return user.Id;
    }

    /// <summary>
    /// An exception thrown here propagates from the awaiting method; all identity error
    /// descriptions are joined with ", ".
    /// </summary>
    private static Task ThrowIfFailed(IdentityResult result) => result.Succeeded
        ? Task.CompletedTask
        : throw new BusinessValidationException(string.Join(", ", result.Errors.Select(s => s.Description)));

    //Проверяет наличие групп в БД, и генерирует исключение в случае чего
    private async Task EnsureGroupsExist(IReadOnlyCollection<int> groupIds, CancellationToken cancellationToken)
    {
        // With groupIds [1, 2, 5] and only groups 1 and 2 stored, the exception message is "5";
        // Except also collapses duplicate ids.
        var existing = await _dbContext.Groups.Where(p => groupIds.Contains(p.Id)).Select(p => p.Id).ToArrayAsync(cancellationToken);
        var missingGroupIds = groupIds.Except(existing).ToList();
        if (missingGroupIds.Count > 0)
            throw new NotFoundException(string.Join(", ", missingGroupIds));
    }

    /// <summary>
    /// Failures never reach the caller: a non-GUID user id makes Guid.Parse throw, which is caught
    /// and logged as a warning like any linking error.
    /// </summary>
    private async Task TryAutoLinkBestEffortAsync(ApplicationUser user, CancellationToken cancellationToken)
    {
        if (string.Equals(user.UserName, ADMIN_USER_NAME, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            var userId = Guid.Parse(user.Id);
            await _userEmployeeLinkService.TryAutoLinkAsync(userId, cancellationToken);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Auto-link Employee ↔ User не удался при создании пользователя {UserId}", user.Id);
        }
    }

    /// <summary>
    /// Replaces the user's e-mail, name, display name, inactive flag, groups and role, then audits
    /// and commits.
    /// </summary>
    public async Task Update(
        string id,
        UserUpdateDto dto,
        IValidator<UserUpdateDto> validator,
        RoleManager<ApplicationRole> roleManager,
        IAccessRulesCommandService accessRulesCommandService,
        CancellationToken cancellationToken = default)
    {
        await validator.ThrowIfInvalidAsync(dto, _logger, cancellationToken);
        await _usersService.EnsureEmailIsFreeAsync(dto.Email, id, cancellationToken);

        // SingleAsync throws InvalidOperationException for an unknown id, not NotFoundException.
        var user = await _userManager.Users.SingleAsync(p => p.Id == id, cancellationToken);
        var role = await roleManager.Roles.FirstOrDefaultAsync(x => x.Id == dto.Role, cancellationToken)
                   ?? throw new NotFoundException(_localizer["UserMustHaveRoles"]);
        // The admin user may only be given the role named exactly "Admin".
        if (user.UserName == ADMIN_USER_NAME && role.Name != "Admin")
        {
            throw new BusinessValidationException("You cannot change the role of the admin user");
        }

        using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
        // These assignments change only the loaded entity; they are persisted by UpdateAsync
        // below.
        user.Email = dto.Email;
        user.UserName = dto.UserName;
        user.DisplayName = dto.DisplayName;
        user.Inactive = dto.Inactive;

        var claimsHelper = new UserClaimsHelper(_userManager, user);
        // Reads the group ids currently stored in the user's Groups claim.
        var bindGroupIds = await claimsHelper.GetGroupsClaim();
        // The groups are compared as sets, so order and duplicates are ignored.
        if (!bindGroupIds.ToHashSet().SetEquals(dto.Groups))
        {
            await EnsureGroupsExist(dto.Groups, cancellationToken);
            // Group existence is checked only when the set changes, so unchanged groups are not
            // re-validated.
            await claimsHelper.UpdateGroupsClaim(dto.Groups.ToList());
        }

        // user.UserName already holds dto.UserName here, so this compares against the new name.
        if (user.UserName != ADMIN_USER_NAME)
        {
            // A user is handled as having a single role.
            var userRole = (await _userManager.GetRolesAsync(user)).FirstOrDefault();
            if (userRole != role.Name)
            {
                if (userRole is not null)
                {
                    // The previous role is removed before the new one is added, so the user ends
                    // with one role from this update.
                    await _userManager.RemoveFromRoleAsync(user, userRole);
                }

                await _userManager.AddToRoleAsync(user, role.Name!);
            }
        }

        // Persists the scalar fields assigned above; a failure throws the DataAnnotations
        // ValidationException.
        var result = await _userManager.UpdateAsync(user);
        if (!result.Succeeded)
        {
            throw new System.ComponentModel.DataAnnotations.ValidationException(string.Join(", ", result.Errors.Select(s => s.Description)));
        }

        await _securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.UserEdited,
            ActionResult = AuditOperationResult.Success,
            Resource = "User",
            ResourceId = id
        }, cancellationToken);
        // The access-profile notification runs before the commit, inside the same transaction.
        await accessRulesCommandService.EnsureNotifyToUpdateProfiles(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Sets a new password for changedToUserId on behalf of changedByUserId, who must be that user
    /// or hold the "Admin" role.
    /// </summary>
    public async Task ChangePassword(string changedToUserId, string changedByUserId, UserPasswordChangeDto dto, IValidator<UserPasswordChangeDto> validator, CancellationToken cancellationToken = default)
    {
        await validator.ThrowIfInvalidAsync(dto, _logger, cancellationToken);
        var user = await _userManager.Users.FirstOrDefaultAsync(p => p.Id == changedToUserId, cancellationToken)
                   ?? throw new NotFoundException(_localizer["UserIsNotFound"]);
        var changedByUser = await _userManager.Users.FirstOrDefaultAsync(p => p.Id == changedByUserId, cancellationToken)
                            ?? throw new NotFoundException(_localizer["UserIsNotFound"]);

        bool isAdmin = false;
        // An admin changing their own password is not treated as admin here, so isAdmin stays
        // false and the current password is needed.
        if (changedByUserId != changedToUserId)
        {
            // The role name must be exactly "Admin"; any other caller changing someone else's
            // password gets AccessValidationException.
            isAdmin = (await _userManager.GetRolesAsync(changedByUser)).Contains("Admin");
            if (!isAdmin)
            {
                throw new AccessValidationException();
            }
        }
        else if (string.IsNullOrEmpty(dto.CurrentPassword))
        {
            throw new BusinessValidationException("Current password is required");
        }

        // Rejects a new password that equals the current one, checked by verifying it against the
        // stored hash.
        if (await _userManager.CheckPasswordAsync(user, dto.Password))
        {
            throw new BusinessValidationException(_localizer["NewPasswordCannotBeSame"]);
        }

        // The reset-token path lets an admin set the password without knowing the old one.
        var result = isAdmin
            ? await _userManager.ResetPasswordAsync(user, await _userManager.GeneratePasswordResetTokenAsync(user), dto.Password)
            : await _userManager.ChangePasswordAsync(user, dto.CurrentPassword!, dto.Password);
        // Any identity failure, such as a wrong current password or a policy violation, throws
        // before the claims are touched.
        await ThrowIfFailed(result);

        var claimsHelper = new UserClaimsHelper(_userManager, user);
        // The force-change flag is replaced with the dto value, and the last password change date
        // is set to the current UTC time.
        await claimsHelper.UpdatePassChangeRequiredClaim(dto.ForceChangeOnLogin);
        await claimsHelper.UpdateLastPasswordChangeDateClaim(_dateTimeProvider.UtcNow);
        // Logged at warning level; the payload carries only the user name, never the password
        // values.
        await _securityAuditService.LogWarning(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = isAdmin ? SecurityLoggableAction.UserPasswordChangedByAdministrator : SecurityLoggableAction.UserChangedPassword,
            ActionResult = AuditOperationResult.Success,
            Resource = "User",
            ResourceId = user.Id,
            Message = "params hidden for security reasons",
            Payload = new { user.UserName }
        }, cancellationToken);
    }
    
    /// <summary>
    /// Removes a user's licence link, their filters in access rules and the user, then commits and
    /// records licence telemetry.
    /// </summary>
    public async Task Delete(string id, IAccessPolicyService accessPolicyService, CancellationToken cancellationToken = default)
    {
        var user = await _userManager.Users.FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
                   ?? throw new NotFoundException(_localizer["UserIsNotFound"]);
        // Refused before any transaction starts, so nothing is written for the admin user.
        if (user.UserName == ADMIN_USER_NAME)
            throw new AccessValidationException(_localizer["DeletingAdminUserIsProhibited"]);

        using var tx = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
        // Only the first licence relationship found for the user is handled.
        var relationship = await _dbContext.UserLicenseRelationships.Include(i => i.UserLicense)
            .FirstOrDefaultAsync(f => f.UserId == id, cancellationToken);
        if (relationship != null)
        {
            // A non-concurrent licence is locked for one day after its user is deleted.
            if (!relationship.UserLicense.IsConcurrent)
                relationship.UserLicense.Lock(_dateTimeProvider.UtcNow.AddDays(1));
            // Removing the relationship frees the licence itself, which stays in the table.
            _dbContext.Remove(relationship);
        }

        // Every access rule is loaded; only those from which the policy service removed this
        // user's filters are marked for update.
        var accessRules = await _dbContext.AccessRules.ToArrayAsync(cancellationToken);
        if (accessPolicyService.RemoveEqualFiltersByEntityId(accessRules, PolicyFilterType.User, id, out var updated))
            _dbContext.AccessRules.UpdateRange(updated);

        // Licence and rule changes are saved before the user row is deleted, all inside the same
        // transaction.
        await _dbContext.SaveChangesAsync(cancellationToken);
        await ThrowIfFailed(await _userManager.DeleteAsync(user));
        await _securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.UserDeleted,
            ActionResult = AuditOperationResult.Success,
            Resource = "User",
            ResourceId = id,
            Payload = new { user.UserName }
        }, cancellationToken);
        await tx.CommitAsync(cancellationToken);

        // Reached only after the commit, so telemetry is never recorded for a rolled-back deletion.
        if (relationship != null)
        {
            // The user id is parsed as a GUID for the telemetry record.
            await _licenseTelemetryRecorder.Record(Guid.Parse(id),
                new LicenseDescriptor(relationship.UserLicense.LicenseUID!, relationship.UserLicense.LicenseType, relationship.UserLicense.IsConcurrent),
                new LicenseEventDetails(LicenseEventOperation.Removed, LicenseEventMethod.Automatic),
                cancellationToken);
        }
    }

    /// <summary>
    /// A null filter reads every user's Groups claim; an empty filter returns an empty map without
    /// querying.
    /// </summary>
    private async Task<Dictionary<string, int[]>> GetUsersGroupIds(IReadOnlyCollection<string>? userIds = null, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.UserClaims
            .Where(p => p.ClaimType == "Groups");
        if (userIds is not null)
        {
            if (userIds.IsEmpty())
            {
                return new Dictionary<string, int[]>();
            }

            query = query.Where(p => userIds.Contains(p.UserId));
        }

        // Only the first Groups claim per user is used when a user has several.
        var claims = await query
            .GroupBy(p => p.UserId)
            .ToDictionaryAsync(p => p.Key, p => p.FirstOrDefault()?.ClaimValue, cancellationToken);

        var groups = new Dictionary<string, int[]>(claims.Count);
        foreach (var claim in claims)
        {
            // The claim holds comma-separated ids; "3,abc,,7" gives [3, 7], as empty and
            // non-numeric parts are dropped.
            int[] ids = (claim.Value ?? string.Empty)
                .Split(",", StringSplitOptions.RemoveEmptyEntries)
                .Select(p => int.TryParse(p, out int groupId) ? groupId : (int?)null)
                .Where(p => p.HasValue)
                .Select(p => p!.Value)
                .ToArray();
            groups.Add(claim.Key, ids);
        }

        return groups;
    }

    /// <summary>
    /// Maps each user id to all its role names; users without roles are absent from the map.
    /// </summary>
    private async Task<Dictionary<string, string[]>> GetUsersRoleNames(IReadOnlyCollection<string>? userIds = null, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.Set<IdentityUserRole<string>>()
            .AsNoTracking()
            .Join(_dbContext.Roles.AsNoTracking(), p => p.RoleId, p => p.Id, (userRole, role) => new { UserRole = userRole, Role = role });
        if (userIds is not null)
        {
            if (userIds.IsEmpty())
            {
                return new Dictionary<string, string[]>();
            }

            query = query.Where(p => userIds.Contains(p.UserRole.UserId));
        }

        var roles = await query
            .GroupBy(p => p.UserRole.UserId)
            .Select(p => new
            {
                UserId = p.Key,
                Values = p.Select(p => p.Role.Name!).ToArray()
            })
            .ToDictionaryAsync(p => p.UserId, p => p.Values, cancellationToken);

        return roles;
    }

    /// <summary>
    /// Builds directory data from three sources: the authentication flag claim, the "Active
    /// Directory" login, and the group hierarchy claim.
    /// </summary>
    private async Task<Dictionary<string, ActiveDirectoryData>> GetUsersActiveDirectories(IReadOnlyCollection<string>? filterUserIds = null, CancellationToken cancellationToken = default)
    {
        var claimsQuery = _dbContext.Set<IdentityUserClaim<string>>()
            .AsNoTracking()
            .Where(p => p.ClaimType == "ActiveDirectoryAuthentication");
        var loginInfosQuery = _dbContext.Set<IdentityUserLogin<string>>()
            .AsNoTracking()
            .Where(p => p.LoginProvider == "Active Directory");
        var groupHierarchiesQuery = _dbContext.Set<IdentityUserClaim<string>>()
            .AsNoTracking()
            .Where(p => p.ClaimType == "ActiveDirectoryGroupHierarchy");
        // An empty filter returns at once, so callers never send a query with an empty id list.
        if (filterUserIds is not null)
        {
            if (filterUserIds.IsEmpty())
            {
                return new Dictionary<string, ActiveDirectoryData>();
            }

            claimsQuery = claimsQuery.Where(p => filterUserIds.Contains(p.UserId));
            loginInfosQuery = loginInfosQuery.Where(p => filterUserIds.Contains(p.UserId));
            groupHierarchiesQuery = groupHierarchiesQuery.Where(p => filterUserIds.Contains(p.UserId));
        }

        var flags = await claimsQuery
            .GroupBy(p => p.UserId)
            .ToDictionaryAsync(p => p.Key, p => p.Select(p => p.ClaimValue).FirstOrDefault(), cancellationToken);
        var loginInfos = await loginInfosQuery
            .GroupBy(p => p.UserId)
            .ToDictionaryAsync(p => p.Key, p => p.FirstOrDefault(), cancellationToken);
        var groupHierarchies = await groupHierarchiesQuery
            .GroupBy(p => p.UserId)
            .ToDictionaryAsync(p => p.Key, p => p.Select(p => p.ClaimValue).FirstOrDefault(), cancellationToken);
        // With a filter, every requested id gets an entry even without claims; without one, only
        // users holding the flag claim appear.
        var users = filterUserIds ?? flags.Keys;
        var activeDirectories = new Dictionary<string, ActiveDirectoryData>(users.Count);
        foreach (string userId in users)
        {
            // bool.TryParse ignores case, so "True" or "true" enable it; a missing claim or a
            // value like "yes" gives false.
            var usesActiveDirectory = flags.TryGetValue(userId, out string? flagValue) && bool.TryParse(flagValue, out bool flagParsed) && flagParsed;
            var activeDirectory = new ActiveDirectoryData
            {
                UsesActiveDirectory = usesActiveDirectory
            };
            // Both the flag and an "Active Directory" login are needed; otherwise Id, UserName and
            // ParentGroup keep their defaults.
            if (activeDirectory.UsesActiveDirectory && loginInfos.TryGetValue(userId, out var loginInfo))
            {
                // ParentGroup is the first entry of the comma-separated hierarchy claim, or null
                // when the claim is missing or empty.
                string[] groups = groupHierarchies.TryGetValue(userId, out var hierarchy)
                    ?[.. hierarchy.Split(",", StringSplitOptions.RemoveEmptyEntries)]
                    :[];

                activeDirectory.Id = loginInfo.ProviderKey;
                activeDirectory.UserName = loginInfo.ProviderDisplayName;
                activeDirectory.ParentGroup = groups.FirstOrDefault();
            }

            activeDirectories.Add(userId, activeDirectory);
        }

        return activeDirectories;
    }

    /// <summary>
    /// Unlike the other helpers, an empty filter is not short-circuited; it just matches no rows.
    /// </summary>
    private async Task<Dictionary<string, UserLicense>> GetUsersActiveLicenseTypes(IReadOnlyCollection<string>? filterUserIds = null, CancellationToken cancellationToken = default)
    {
        // A licence counts once its block has expired.
        var now = _dateTimeProvider.UtcNow;
        var query = _dbContext.UserLicenseRelationships
            .AsNoTracking()
            .Where(p => p.UserLicense.BlockedUntil == null || p.UserLicense.BlockedUntil <= now);
        if (filterUserIds is not null)
        {
            query = query.Where(p => filterUserIds.Contains(p.UserId!));
        }

        // Whole UserLicense entities are loaded, so callers can read type, concurrency and UID.
        var licenses = await query.Select(p => new { p.UserId, p.UserLicense }).ToArrayAsync(cancellationToken);

        // One licence per user is kept; since the query has no ordering, which one is kept among
        // several is not fixed.
        return licenses.GroupBy(p => p.UserId!).ToDictionary(p => p.Key, p => p.First().UserLicense);
    }

    /// <summary>
    /// Returns an id-to-name map of every group, read without tracking.
    /// </summary>
    private async Task<Dictionary<int, string>> GetGroupsCatalog(CancellationToken cancellationToken = default)
    {
        var catalog = await _dbContext.Groups
            .AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => p.Name, cancellationToken);

        return catalog;
    }

    /// <summary>
    /// Requires a non-null id list; unlike the other helpers there is no null form that returns
    /// every user.
    /// </summary>
    private async Task<Dictionary<string, (string ModifiedBy, DateTime DateModified)>> GetUsersAuditLogs(IReadOnlyCollection<string> userIds, CancellationToken cancellationToken = default)
    {
        // The latest entry is the one with the highest Id. Users with no audit rows are absent.
        var logs = await _dbContext.UsersAuditLogs
            .AsNoTracking()
            .Where(p => userIds.Contains(p.EntityId))
            .GroupBy(p => p.EntityId)
            .Select(g => new
            {
                Id = g.Key,
                DateModified = g.OrderByDescending(x => x.Id).First().DateModified,
                ModifiedBy = g.OrderByDescending(x => x.Id).First().ModifiedBy
            })
            .ToArrayAsync(cancellationToken);

        // Values are (ModifiedBy, DateModified) tuples, which callers deconstruct straight into
        // their DTOs.
        return logs.ToDictionary(p => p.Id, p => (p.ModifiedBy, p.DateModified));
    }
}
