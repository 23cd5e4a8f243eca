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

namespace WelveLia.Infrastructure.Identity.UserCrud;
public partial class UserCrudService : IUserCrudService, IScopedService
{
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

    private const string ADMIN_USER_NAME = "admin";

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

    public async Task<byte[]> ExportToExcel(CancellationToken cancellationToken = default)
    {
        var users = await _dbContext.Users
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);
        var usersIds = users.Select(p => p.Id).ToArray();
        var employees = await WelveLia.Api.Helpers.EmployeeUserAssignmentHelper
            .LoadEmployeesWithEfficiencyAsync(_dbContext, cancellationToken);
        var groupsIds = await GetUsersGroupIds(usersIds, cancellationToken);
        var groundsIds = groupsIds.Values.SelectMany(p => p).Distinct();
        var grounds = await _dbContext.Groups
            .Where(p => groundsIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToArrayAsync(cancellationToken);
        var usersRolesNames = await GetUsersRoleNames(usersIds, cancellationToken);
        var availableLicenses = _usersService.GetAvailableLicenses().ToDictionary(p => p.Id, p => p.Name);
        var licenseTypes = await GetUsersActiveLicenseTypes(usersIds, cancellationToken);
        var activeDirectories = await GetUsersActiveDirectories(usersIds, cancellationToken);

        var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add(nameof(ApplicationUser));
        int y = 1;

        // Формируем заголовок таблицы
        worksheet.Cell(y, 1).SetValue((string)_localizer[Shared.Resources.UserName]);
        worksheet.Cell(y, 2).SetValue((string)_localizer[Shared.Resources.DisplayName]);
        worksheet.Cell(y, 3).SetValue((string)_localizer[Shared.Resources.Email]);
        worksheet.Cell(y, 4).SetValue((string)_localizer[Shared.Resources.Description]);
        worksheet.Cell(y, 5).SetValue((string)_localizer[Shared.Resources.CreatedOn]);
        worksheet.Cell(y, 6).SetValue((string)_localizer[Shared.Resources.UserType]);
        worksheet.Cell(y, 7).SetValue((string)_localizer[Shared.Resources.Active]);
        worksheet.Cell(y, 8).SetValue((string)_localizer[Shared.Resources.Roles]);
        worksheet.Cell(y, 9).SetValue((string)_localizer[Shared.Resources.Groups]);
        worksheet.Cell(y, 10).SetValue((string)_localizer[Shared.Resources.License]);
        worksheet.Cell(y, 11).SetValue((string)_localizer[Shared.Resources.LicenseType]);
        worksheet.Cell(y, 12).SetValue((string)_localizer[Shared.Resources.AccessExpires]);
        worksheet.Cell(y, 13).SetValue((string)_localizer[Shared.Resources.Blocked]);
        worksheet.Cell(y, 14).SetValue((string)_localizer[Shared.Resources.LoginsCount]);
        worksheet.Cell(y, 15).SetValue((string)_localizer[Shared.Resources.LoginNotification]);
        worksheet.Cell(y, 16).SetValue((string)_localizer[Shared.Resources.ProcessMapping]);
        worksheet.Cell(y, 17).SetValue((string)_localizer[Shared.Resources.TaskMining]);
        worksheet.Cell(y, 18).SetValue("Linked Employee");
        worksheet.Cell(y, 19).SetValue("Efficiency");
        worksheet.Cell(y, 20).SetValue("Employee Efficiency");

        for (int i = 0; i < users.Length; i++)
        {
            int x = 1;
            var usersRow = users[i];
            var isDefaultust = usersRow.UserName == AuthorizationConstants.DEFAULT_USERNAME;
            // Group ids with no matching group row are dropped by the join.
            var groupNames = groupsIds.TptValue(usersRow.Id, []).Join(grounds, p => p, p => p.Id, (_, p) => p.Name);
            var roleNames = usersRolesNames.TptValue(usersRow.Id, []);
            var ad = activeDirectories.TptValue(usersRow.Id, ActiveDirectoryConstants.EMPTY);

            y++;
            worksheet.Cell(y, x++).SetValue(isDefaultust ? AuthorizationConstants.DEFAULT_USERNAME : usersRow.UserName);
            worksheet.Cell(y, x++).SetValue(usersRow.DisplayName);
            worksheet.Cell(y, x++).SetValue(usersRow.Email);
            worksheet.Cell(y, x++).SetValue(usersRow.Description);
            worksheet.Cell(y, x++).SetValue(usersRow.CreatedAt.ToLocalTime().ToString());
            worksheet.Cell(y, x++).SetValue(ad.UsesActiveDirectory ? ad.ParentGroup : AuthorizationConstants.TYPE_USER);
            worksheet.Cell(y, x++).SetValue(usersRow.IsActive ? AuthorizationConstants.ACTIVE : AuthorizationConstants.INACTIVE);
            worksheet.Cell(y, x++).SetValue(string.Join(", ", roleNames));
            worksheet.Cell(y, x++).SetValue(string.Join(", ", groupNames));
            worksheet.Cell(y, x++).SetValue(availableLicenses.TryGetValue(usersRow.LicenseType, out string? license)
                ? license
                : "");
            worksheet.Cell(y, x++).SetValue(licenseTypes.TryGetValue(usersRow.Id, out var lt)
                ? lt.LicenseType.ToString()
                : "");
            worksheet.Cell(y, x++).SetValue(licenseTypes.TryGetValue(usersRow.Id, out var lt2)
                ? lt2.ExpiresAt.ToString("yyyy-MM-dd HH:mm:ss")
                : "");
            worksheet.Cell(y, x++).SetValue(usersRow.IsLocked ? AuthorizationConstants.YES : AuthorizationConstants.NO);
            worksheet.Cell(y, x++).SetValue(usersRow.AccessFailedCount);
            worksheet.Cell(y, x++).SetValue(usersRow.EnableLoginNotification ? AuthorizationConstants.YES : AuthorizationConstants.NO);
            worksheet.Cell(y, x++).SetValue(usersRow.EnableProcessMapping ? AuthorizationConstants.YES : AuthorizationConstants.NO);
            worksheet.Cell(y, x++).SetValue(usersRow.EnableTaskMining ? AuthorizationConstants.YES : AuthorizationConstants.NO);

            // Привязанный сотрудник и его показатели. Для пользователя без линка
            // — пустые ячейки.
            var linkedEmployee = employees.FirstOrDefault(e =>
                WelveLia.Api.Helpers.EmployeeUserAssignmentHelper.IsAssignedToUser(
                    e.EmployeeUserAssignmentJson, usersRow.Id));
            // Both branches write exactly three cells, so the last three columns stay under their
            // headers whether or not an employee is linked.
            if (linkedEmployee != null)
            {
                // The name falls back from the current UI culture to "ru", and then to the literal
                // "Employee".
                string fullName = linkedEmployee.EmployeeInfos?
                    .FirstOrDefault(e => e.Language.Code == System.Globalization.CultureInfo.CurrentUICulture.Name)?.FullName
                    ?? linkedEmployee.EmployeeInfos?
                        .FirstOrDefault(e => e.Language.Code == "ru")?.FullName
                    ?? "Employee";

                worksheet.Cell(y, x++).SetValue(fullName);
                // When time tracking is off, the cell gets null and stays empty instead of showing
                // a number.
                worksheet.Cell(y, x++).SetValue(
                    linkedEmployee.IsTimeTrackingEnabled
                        ? ((decimal?)linkedEmployee.Efficiency).TptValue(0m)
                        : (decimal?)null);
                worksheet.Cell(y, x++).SetValue(linkedEmployee.PerformanceEfficiency);
            }
            else
            {
                worksheet.Cell(y, x++).SetValue("");
                worksheet.Cell(y, x++).SetValue("");
                worksheet.Cell(y, x++).SetValue("");
            }
        }

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);

        return stream.ToArray();
    }
    
    public async Task<UsersBasePaginator> Search(UserFilterRequest filter, CancellationToken cancellationToken = default)
    {
        // Ordering by user name before paging keeps page contents stable between requests. The
        // name filter is an exact match.
        var usersQuery = _dbContext.Users
            .AsNoTracking()
            .OrderBy(p => p.UserName)
            .WhereIf(!filter.Name.IsEmpty(), p => p.UserName == filter.Name)
            .WhereIf(!filter.Ids.IsEmpty(), p => filter.Ids!.Contains(p.Id));

        // The count is taken on the filtered query before paging, so it is the number of matches
        // across all pages. It is returned through filter.Total.
        int total = await usersQuery.CountAsync(cancellationToken);
        var users = await usersQuery
            .ProjectToType<ApplicationUserDto>()
            .ToPaginationAsync(filter.Page, filter.ItemsPerPage, cancellationToken);
        var userIds = users.Select(p => p.Id).ToArray();
        var listOfLicenseTypeNeeded = users.Select(x => x.LicenseType).Distinct().ToArray();
        // Names are looked up only for licence types present on the current page. An empty page
        // skips the licence list entirely.
        var availableLicenses = listOfLicenseTypeNeeded.Any()
            ? _usersService
                .GetAvailableLicenses()
                .Where(p => listOfLicenseTypeNeeded.Contains(p.Id))
                .ToDictionary(p => p.Id, p => p.Name)
            : new Dictionary<int, string?>();
        var usersLicenses = await GetUsersActiveLicenseTypes(userIds, cancellationToken);
        var groupIds = await GetUsersGroupIds(userIds, cancellationToken);
        var gropsIds = groupIds.Values.SelectMany(p => p).Distinct();
        var grounds = await _dbContext.Groups
            .Where(p => gropsIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToArrayAsync(cancellationToken);
        var usersRoleNames = await GetUsersRoleNames(userIds, cancellationToken);
        var activeDirectories = await GetUsersActiveDirectories(userIds, cancellationToken);
        var usersAuditLogs = await GetUsersAuditLogs(userIds, cancellationToken);

        foreach (var userDto in users)
        {
            // The default user always shows the fixed default name. AD users take their login name
            // and display name from the AD login, overriding the local values.
            if (userDto.IsDefault)
            {
                userDto.UserName = AuthorizationConstants.DEFAULT_USERNAME;
            }
            else if (activeDirectories.TryGetValue(userDto.Id, out var ad) && ad?.UsesActiveDirectory == true)
            {
                userDto.UserName = ad.UserName;
                userDto.DisplayName = ad.DisplayName;

                if (ad.ParentGroup != null)
                {
                    // The AD parent group is added before the local group names, so it comes first
                    // in Groups.
                    userDto.Groups.Add(ad.ParentGroup);
                }
            }

            var groupNames = groupIds.TptValue(userDto.Id, Array.Empty<int>()).Join(grounds, p => p, p => p.Id, (_, p) => p.Name);
            userDto.Groups.AddRange(groupNames);
            userDto.Roles = usersRoleNames.TptValue(userDto.Id, Array.Empty<string>());

            if (availableLicenses.TryGetValue(userDto.LicenseType, out var licenseName))
            {
                userDto.LicenceId = userDto.LicenseType;
                userDto.LicenceName = licenseName;
            }

            if (usersLicenses.TryGetValue(userDto.Id, out var lic))
            {
                userDto.ExpiresAt = lic.ExpiresAt;
                // LicenceId and LicenceName were set above from the user's stored LicenseType,
                // before this line overwrites it with the active licence's type. Swapping the two
                // blocks would look the name up by the wrong key.
                userDto.LicenseType = lic.LicenseType;
            }

            // Users with no recorded successful login keep the default LoginIp and LoginDate.
            if (usersAuditLogs.TryGetValue(userDto.Id, out (string LoginIp, DateTime SuccessLoginAt) sal))
            {
                userDto.LoginIp = sal.LoginIp;
                userDto.LoginDate = sal.SuccessLoginAt;
            }
        }

        filter.Total = total;
        var result = users.Adapt<UsersBasePaginator>();
        result.Filter = filter;
        return result;
    }

    /// <summary>
    /// Полная карточка пользователя: id, login, email, displayName, groups (ids+names),
    /// license (type/plan/expiresAt), role names.
    /// </summary>
    public async Task<UserProfileDto?> GetById(string id, CancellationToken cancellationToken = default)
    {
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
                Description = p.Description,
                IsActive = p.IsActive,
                LicenseType = p.LicenseType,
                EnableLoginNotification = p.EnableLoginNotification,
                EnableProcessMapping = p.EnableProcessMapping,
                EnableTaskMining = p.EnableTaskMining
            })
            .FirstOrDefaultAsync(cancellationToken);

        // An unknown id returns null here, while GetByIdLite throws instead.
        if (user is null)
        {
            return null;
        }

        var availableLicenses = _usersService.GetAvailableLicenses().ToDictionary(p => p.Id, p => p.Name);
        if (availableLicenses.TryGetValue(user.LicenseType, out var licenseName))
        {
            user.LicenceName = licenseName;
        }

        var groupIdsLookup = await GetUsersGroupIds([user.Id], cancellationToken);
        var gropsIds = groupIdsLookup.TryGetValue(user.Id, out var arr)
            ? arr.ToArray()
            : Array.Empty<int>();
        // GroupIds keeps every id from the claim, while Groups lists only names of existing groups
        // with non-empty names, so the two can differ in length.
        user.GroupIds = gropsIds;

        var grouCategories = await _dbContext.Groups
            .AsNoTracking()
            .Where(p => gropsIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToArrayAsync(cancellationToken);
        // Groups with empty names are left out of the name list.
        user.Groups = [.. grouCategories.Select(p => p.Name).Where(p => !p.IsEmpty())];

        var roleNamesLookup = await GetUsersRoleNames([user.Id], cancellationToken);
        user.Roles = roleNamesLookup.TryGetValue(user.Id, out var roles) ? roles : Array.Empty<string>();

        var licensesLookup = await GetUsersActiveLicenseTypes([user.Id], cancellationToken);
        if (licensesLookup.TryGetValue(user.Id, out var license))
        {
            user.ExpiresAt = license.ExpiresAt;
            // LicenceName was resolved above from the stored LicenseType, before it is replaced
            // here by the active licence's type. Keep that order.
            user.LicenseType = license.LicenseType;
        }

        return user;
    }
    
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
        
        // An unknown id throws NotFoundException with the localized message rather than returning
        // null.
        return userLiteDto ?? throw new NotFoundException(_localizer["UserIsNotFound"]);
    }

    public async Task<string> Create(
        UserCreateDto dto,
        IValidator<UserCreateDto> validator,
        RoleManager<ApplicationRole> roleManager,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before anything is written. A failure throws with all errors joined into
        // one message.
        var validationResult = validator.Validate(dto);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(validationResult.ErrorsString());
        }

        var user = new ApplicationUser
        {
            UserName = dto.Name,
            Email = dto.Email,
            PhoneNumber = dto.Phone,
            FirstName = dto.FirstName,
            LastName = dto.LastName,
            DisplayName = dto.DisplayName,
            Description = dto.Description,
            IsActive = dto.IsActive,
            PasswordEnabled = dto.PasswordEnabled,
            ChangePasswordOnNextLogon = dto.ChangePasswordOnNextLogon,
            TwoFactorEnabled = dto.TwoFactorAuthEnabled,
            LicenseType = dto.LicenseType,
            EnableLoginNotification = dto.EnableLoginNotification,
            EnableProcessMapping = dto.EnableProcessMapping,
            EnableTaskMining = dto.EnableTaskMining,
            IsDefault = false,
        };

        user.CreateTimeAudit(_dateTimeProvider.CurrentDateTimeUtcNow);

        // A null password is passed as an empty string, so Identity's password rules decide
        // whether the user can be created. On failure nothing after this runs.
        var result = await _userManager.CreateAsync(user, dto.Password ?? string.Empty);
        if (!result.Succeeded)
        {
            throw new ValidationException(result.ErrorsString());
        }

        // Soft licence limits and telemetry apply only to types other than basic and full. They
        // run after CreateAsync because they need the saved user's Id.
        if (!dto.LicenseType.In(LicenseType.VALUE_BASIC, LicenseType.VALUE_FULL))
        {
            await WelveLia.Application.Licensing.UserLicenseLimitHelper
                .EnforceSoftLimitsAsync(_dbContext, user.Id);
            _licenseTelemetryRecorder.RecordUserLicenseModified(user.LicenseType, source: "create");
        }

        // Roles, access evaluation, groups and the security-change stamp run after the user is
        // saved. A failure in any of them leaves the user already created.
        await SetRoles(user, dto.RoleIds, roleManager);
        await _accessEvaluation.Apply(accessEvaluationCache: null, cancellationToken);
        await SetGroups(user, dto.GroupIds, cancellationToken);
        await _securityAuditService.TrySetSecurityChangeAt(cancellationToken);
        // This runs last, and its failures are logged and never fail the creation.
        await TryAutoLinkBestEffortAsync(user, cancellationToken);
        return user.Id;
    }

    private async Task TryAutoLinkBestEffortAsync(ApplicationUser user, CancellationToken cancellationToken)
    {
        // The admin account, matched case-insensitively, is never auto-linked.
        if (string.Equals(user.UserName, ADMIN_USER_NAME, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // Guid.Parse throws for a non-GUID Id. That, like any error from the link service,
            // including cancellation, ends in the catch below and is only logged.
            var userId = Guid.Parse(user.Id);
            await _userEmployeeLinkService.TryAutoLinkAsync(userId, cancellationToken);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Auto-link Employee ↔ User не удался при создании пользователя {UserId}", user.Id);
        }
    }

    public async Task Update(
        string id,
        UserUpdateDto dto,
        IValidator<UserUpdateDto> validator,
        RoleManager<ApplicationRole> roleManager,
        IAccessRulesCommandService accessRulesCommandService,
        CancellationToken cancellationToken = default)
    {
        var validationResult = validator.Validate(dto);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(validationResult.ErrorsString());
        }

        // SingleAsync throws when no user has this id.
        var user = await _userManager.Users.SingleAsync(p => p.Id == id, cancellationToken);

        // Scalar fields are saved, the audit time stamped and a security change flagged only when
        // at least one field differs. UserName is never changed here.
        bool isChanged = false;
        isChanged |= user.PhoneNumber != dto.Phone;
        isChanged |= user.Email != dto.Email;
        isChanged |= user.FirstName != dto.FirstName;
        isChanged |= user.LastName != dto.LastName;
        isChanged |= user.DisplayName != dto.DisplayName;
        isChanged |= user.Description != dto.Description;
        isChanged |= user.IsActive != dto.IsActive;
        isChanged |= user.PasswordEnabled != dto.PasswordEnabled;
        isChanged |= user.ChangePasswordOnNextLogon != dto.ChangePasswordOnNextLogon;
        isChanged |= user.TwoFactorEnabled != dto.TwoFactorAuthEnabled;
        isChanged |= user.LicenseType != dto.LicenseType;
        isChanged |= user.EnableLoginNotification != dto.EnableLoginNotification;
        isChanged |= user.EnableProcessMapping != dto.EnableProcessMapping;
        isChanged |= user.EnableTaskMining != dto.EnableTaskMining;

        if (isChanged)
        {
            user.PhoneNumber = dto.Phone;
            user.Email = dto.Email;
            user.FirstName = dto.FirstName;
            user.LastName = dto.LastName;
            user.DisplayName = dto.DisplayName;
            user.Description = dto.Description;
            user.IsActive = dto.IsActive;
            user.PasswordEnabled = dto.PasswordEnabled;
            user.ChangePasswordOnNextLogon = dto.ChangePasswordOnNextLogon;
            user.TwoFactorEnabled = dto.TwoFactorAuthEnabled;
            user.LicenseType = dto.LicenseType;
            user.EnableLoginNotification = dto.EnableLoginNotification;
            user.EnableProcessMapping = dto.EnableProcessMapping;
            user.EnableTaskMining = dto.EnableTaskMining;
            user.CreateTimeAudit(_dateTimeProvider.CurrentDateTimeUtcNow);

            var result = await _userManager.UpdateAsync(user);
            if (!result.Succeeded)
            {
                throw new ValidationException(result.ErrorsString());
            }

            // Same licence rule as Create: soft limits and telemetry only for types other than
            // basic and full, after the update succeeded.
            if (!dto.LicenseType.In(LicenseType.VALUE_BASIC, LicenseType.VALUE_FULL))
            {
                await WelveLia.Application.Licensing.UserLicenseLimitHelper
                    .EnforceSoftLimitsAsync(_dbContext, user.Id);
                _licenseTelemetryRecorder.RecordUserLicenseModified(user.LicenseType, source: "admin_panel");
            }

            await _securityAuditService.TrySetSecurityChangeAt(cancellationToken);
        }

        // Roles, groups, access policies and access rules are applied on every call, even when no
        // scalar field changed.
        await SetRoles(user, dto.RoleIds, roleManager);
        await _accessEvaluation.Apply(accessEvaluationCache: null, cancellationToken);
        await SetGroups(user, dto.GroupIds, cancellationToken);
        await SetAccessPolicies(user, dto.AccessPolicyIds, cancellationToken);
        await accessRulesCommandService.ApplyViewModelAccessRules(user.Id, dto.AccessRules, cancellationToken);
    }

    public async Task ChangePassword(string changedToUserId, string changedByUserId, UserPasswordChangeDto dto, IValidator<UserPasswordChangeDto> validator, CancellationToken cancellationToken = default)
    {
        var user = await _userManager.Users
            .Where(p => p.Id == changedToUserId)
            .FirstOrDefaultAsync(cancellationToken);
        // A missing user is reported as 400, not 404.
        if (user is null)
        {
            throw new ApiExceptionBase(_localizer["UserIsNotFound"], StatusCodes.Status400BadRequest);
        }

        // Privileged actors — admin/superadmin, or the license-level bypass
        // role (KnownAdminRoles.AdminRole). Map r.RoleId → Role.Name, since
        // the clean AspNetUserRoles schema stores role IDs, not names.
        var actorRoleNames = await (
            from r in _dbContext.UserRoles.AsNoTracking()
            where r.UserId == changedByUserId
            join role in _dbContext.Roles on r.RoleId equals role.Id
            select role.Name!)
            .ToArrayAsync(cancellationToken);
        // The "admin" role name matches case-insensitively, while KnownAdminRoles.AdminRole must
        // match exactly.
        bool isPrivilegedActor = actorRoleNames.Any(p => string.Equals(p, AuthorizationConstants.ADMIN, StringComparison.OrdinalIgnoreCase))
            || actorRoleNames.Contains(WelveLia.Application.Constants.KnownAdminRoles.AdminRole);

        // Privileged actors skip both the validator and the current-password check, so they can
        // set a password without knowing the old one.
        if (!isPrivilegedActor)
        {
            var validationResult = validator.Validate(dto);
            if (!validationResult.IsValid)
            {
                throw new ValidationException(validationResult.ErrorsString());
            }

            if (!await _userManager.CheckPasswordAsync(user, dto.Password ?? string.Empty))
            {
                throw new ApiExceptionBase(_localizer["PasswordIsNotValid"], StatusCodes.Status400BadRequest);
            }
        }

        // The reset-token path replaces the password without needing the old one. Identity's
        // password validators still check the new password, and any rejection surfaces as the same
        // PasswordIsNotValid message.
        var resetToken = await _userManager.GeneratePasswordResetTokenAsync(user);
        var resetPasswordResult = await _userManager.ResetPasswordAsync(user, resetToken, dto.NewPassword ?? string.Empty);
        if (!resetPasswordResult.Succeeded)
        {
            throw new ApiExceptionBase(_localizer["PasswordIsNotValid"], StatusCodes.Status400BadRequest);
        }
    }
    
    public async Task Delete(string id, IAccessPolicyService accessPolicyService, CancellationToken cancellationToken = default)
    {
        // SingleAsync throws when no user has this id, before anything is deleted.
        var user = await _userManager.Users.SingleAsync(p => p.Id == id, cancellationToken);
        // The policy group ids are collected before the user is deleted and handed to
        // ConditionalDelete afterwards.
        var policies = await accessPolicyService.GetPoliciesForSubject(AccessSubjectType.User, id, cancellationToken);
        var ruleIds = policies.SelectMany(p => p.Rules)
            .Select(p => p.GroupId)
            .ToArray();

        await _userManager.DeleteAsync(user);
        await _securityAuditService.TrySetSecurityChangeAt(cancellationToken);

        foreach (string ruleId in ruleIds)
        {
            // An id that does not parse as long becomes 0 and is still passed on.
            _ = long.TryParse(ruleId, out long roleId);
            await accessPolicyService.ConditionalDelete(roleId, cancellationToken);
        }
    }

    private async Task<Dictionary<string, int[]>> GetUsersGroupIds(IReadOnlyCollection<string>? userIds = null, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.UserClaims
            .Where(p => p.ClaimType == "Groups");
        // Null means all users. An empty collection returns an empty map without querying the
        // database.
        if (userIds is not null)
        {
            if (userIds.IsEmpty())
            {
                return new Dictionary<string, int[]>();
            }

            query = query.Where(p => userIds.Contains(p.UserId));
        }

        var claims = await query
            .GroupBy(p => p.UserId)
            .ToDictionaryAsync(p => p.Key, p => p.FirstOrDefault()?.ClaimValue, cancellationToken);

        var groups = new Dictionary<string, int[]>(claims.Count);
        foreach (var claim in claims)
        {
            // Only the first "Groups" claim per user is read. Its value is a comma-separated id
            // list, and empty or non-numeric entries are dropped: "3,x,,7" gives [3, 7].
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

    private async Task<Dictionary<string, string[]>> GetUsersRoleNames(IReadOnlyCollection<string>? userIds = null, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.Set<IdentityUserRole<string>>()
            .AsNoTracking()
            .Join(_dbContext.Set<IdentityRole>().AsNoTracking(), p => p.RoleId, p => p.Id, (logp, logr) => new { UserRole = logp, Role = logr });
        // Same null/empty convention as GetUsersGroupIds. Users without roles are absent, so
        // callers fall back to an empty array.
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
        // With a filter, every requested id gets an entry, with UsesActiveDirectory false when it
        // has no claims. Without a filter, only users carrying the flag claim are listed.
        var users = filterUserIds ?? flags.Keys;
        var activeDirectories = new Dictionary<string, ActiveDirectoryData>(users.Count);
        foreach (string userId in users)
        {
            // Only a claim value that bool.TryParse reads as true, such as "True" or "true", turns
            // AD on. A missing claim, an unparsable value or "false" all leave it off.
            var flag = flags.TryGetValue(userId, out string? flag_val) && bool.TryParse(flag_val, out bool flag_parsed) && flag_parsed;
            var activeDirectory = new ActiveDirectoryData
            {
                UsesActiveDirectory = flag
            };
            // Id, UserName and ParentGroup stay unset unless the flag is on and an "Active
            // Directory" login exists. ParentGroup is the first entry of the comma-separated
            // hierarchy claim: "Sales,Europe" gives "Sales".
            if (activeDirectory.UsesActiveDirectory && loginInfos.TryGetValue(userId, out var loginInfo))
            {
                string[] groups = groupHierarchies.TryGetValue(userId, out var o)
                    ?[.. o.Split(",", StringSplitOptions.RemoveEmptyEntries)]
                    :[];

                activeDirectory.Id = loginInfo.ProviderKey;
                activeDirectory.UserName = loginInfo.ProviderDisplayName;
                activeDirectory.ParentGroup = groups.FirstOrDefault();
            }

            activeDirectories.Add(userId, activeDirectory);
        }

        return activeDirectories;
    }

    private async Task<Dictionary<string, UserLicense>> GetUsersActiveLicenseTypes(IReadOnlyCollection<string>? filterUserIds = null, CancellationToken cancellationToken = default)
    {
        var query = _dbContext.Licenses
            .AsNoTracking()
            .Where(p => p.EndDate > _dateTimeProvider.CurrentDateTimeUtcNow)
            .GroupBy(p => p.UserId)
            .Select(p => new { Id = p.Key, Value = p.OrderBy(p => p.EndDate).First() });
        // An empty filter is not short-circuited here as in the other lookups. Contains over an
        // empty list matches nothing, so the result is still empty.
        if (filterUserIds is not null)
        {
            query = query.Where(p => filterUserIds.Contains(p.Id));
        }

        var licenses = await query.ToDictionaryAsync(p => p.Id, p => new UserLicense
            {
                LicenseType = p.Value.LicenseType,
                ExpiresAt = p.Value.EndDate
            }, cancellationToken);

        return licenses;
    }

    private async Task<Dictionary<int, string>> GetGroupsCatalog(CancellationToken cancellationToken = default)
    {
        var catalog = await _dbContext.Groups
            .AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => p.Name, cancellationToken);

        return catalog;
    }

    private async Task<Dictionary<string, (string LoginIp, DateTime SuccessLoginAt)>> GetUsersAuditLogs(IReadOnlyCollection<string> userIds, CancellationToken cancellationToken = default)
    {
        var logs = await _dbContext.Logs
            .AsNoTracking()
            .Where(p => p.EventType == NLogConstants.EVENT_TYPE_LOGIN && p.EventLevel == NLogConstants.EVENT_LEVEL_SUCCESS && userIds.Contains(p.AccessUser))
            .GroupBy(p => p.AccessUser)
            .ToDictionaryAsync(p => p.Key!, p => new
            {
                LoginIp = p.OrderByDescending(p => p.Time).Select(p => p.AccessIp).First(),
                SuccessLoginAt = p.Max(p => p.Time)
            }, cancellationToken);

        // A null or empty IP becomes an empty string. Any other IP passes through ToItBriefLogItem
        // and Sanitize.
        return logs.ToDictionary(p => p.Key, p => (String.IsNullOrEmpty(p.Value.LoginIp) ? String.Empty : p.Value.LoginIp!.ToItBriefLogItem().Sanitize(), p.Value.SuccessLoginAt)!);
    }
}
