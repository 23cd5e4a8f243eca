/*
 * Updates an application user that already exists from one Active Directory record. Each override
 * performs one part of the update. When that part is rejected, it returns a failure result with
 * error text; otherwise it ends with the matching base success result. All steps share one
 * _existUser instance: the profile step edits and saves it, and the activation step reads its
 * Inactive flag. GetResult returns that same user as a success whatever the steps returned.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

using WelveLia.Application.Exceptions.UserConnector;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.DTOs.Core.Identity.UserGroup;
using WelveLia.Infrastructure.Extensions;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;

using WelveLia.SerializationTypes;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Interfaces.Services;
using WelveLia.Shared.Operations;

namespace WelveLia.Services.Core.Identity.ImportLdapGroupAndUsers.Strategies;

public sealed class ImportExistUserStrategy : BaseImportUsersStrategy
{
    private readonly PSDatabaseContext _identityContext;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IUserGroupService<UserGroupDto> _userGroupService;
    private readonly IUserConnectorService<LdapUserConnectorDTO> _userConnectorService;
    private readonly ApplicationUser _existUser;
    private readonly ActiveDirectoryUserData _importUser;
    /// <summary>
    /// The connector this import runs for; it decides which directory groups may be replaced and
    /// which connector reference must exist.
    /// </summary>
    private readonly int _userConnectorId;
    /// <summary>
    /// Defaults to CancellationToken.None, so a strategy built without a token cannot be cancelled.
    /// </summary>
    private readonly CancellationToken _cToken;
    private readonly IUserGroupRelationshipsService _userGroupRelationshipsService;

    public ImportExistUserStrategy(
        PSDatabaseContext identityContext,
        UserManager<ApplicationUser> userManager,
        IUserGroupService<UserGroupDto> userGroupService,
        IUserConnectorService<LdapUserConnectorDTO> userConnectorService,
        ApplicationUser existUser,
        ActiveDirectoryUserData importUser,
        int userConnectorId, 
        IUserGroupRelationshipsService userGroupRelationshipsService,
        CancellationToken cToken = default)
    {
        _identityContext = identityContext;
        _userManager = userManager;
        _userGroupService = userGroupService;
        _userConnectorService = userConnectorService;
        _existUser = existUser;
        _importUser = importUser;
        _userConnectorId = userConnectorId;
        _cToken = cToken;
        _userGroupRelationshipsService = userGroupRelationshipsService;
    }

    public override async Task<ResultImportUserStrategy> DoImportAuthClaimAsync()
    {
        var claimsHelper = new UserClaimsHelper(_userManager, _existUser);
        
        await claimsHelper.UpdateActiveDirectoryAuthClaim(true);

        return await base.DoImportAuthClaimAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportLoginAsync()
    {
        var userLogins = await _userManager.GetLoginsAsync(_existUser);

        // A login counts as present only if both the provider name and the SID match; a matching
        // SID under another provider still gets a new login added.
        var existUserLogin = userLogins.Any(l => l.ProviderKey == _importUser.Sid && l.LoginProvider == "Active Directory");
        
        if (existUserLogin)
        {
            return await base.DoImportLoginAsync();
        }
        
        var resultAddLogin = await _userManager.AddLoginAsync(_existUser, new("Active Directory", _importUser.Sid, _importUser.Name));

        if (!resultAddLogin.Succeeded)
        {
            // Identity errors are joined with spaces into a single failure message.
            return new(ImportUserOperationEnum.DoImportLogin, string.Join(" ", resultAddLogin.Errors.Select(s => s.Description)));
        }

        return await base.DoImportLoginAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportEvvivioUserAsync()
    {
        // The duplicate check runs only when the directory supplies an email, skips the user's own
        // row and compares lower-cased values, so "A@x" clashes with another user's "a@X". An
        // empty directory email skips the check and still overwrites the stored email.
        if (!string.IsNullOrEmpty(_importUser.Email))
        {
            var isEmailExist = await _userManager
                .Users
                .AnyAsync(a => a.Id != _existUser.Id && a.NormalizedEmail!.ToLower() == _importUser.Email.ToLower(), _cToken);

            if (isEmailExist)
            {
                return new(ImportUserOperationEnum.DoImportEvvivioUser, "Пользователь с email " + _importUser.Email + " уже существует");
            }
        }

        _existUser.Inactive = false;
        _existUser.UserName = _importUser.Name;
        _existUser.DisplayName = _importUser.DisplayName;
        _existUser.Email = _importUser.Email;

        var resultUpdate = await _userManager.UpdateAsync(_existUser);

        if (!resultUpdate.Succeeded)
        {
            return new(ImportUserOperationEnum.DoImportEvvivioUser, string.Join(" ", resultUpdate.Errors.Select(s => s.Description)));
        }

        return await base.DoImportEvvivioUserAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportGroupsUserAsync()
    {
        // A null or empty group list leaves group membership untouched and reports success.
        if (_importUser.Groups is null
            || !_importUser.Groups.Any())
        {
            return await base.DoImportGroupsUserAsync();
        }

        var allGroupsResult = await _userGroupService.GetAllUserGroupsAsync(_cToken);

        // Aborted throws only if the token really is cancelled; otherwise, as with an Exception
        // status, the group update is skipped and the step still reports success.
        if (allGroupsResult.Status == StatusOperation.Aborted)
        {
            _cToken.ThrowIfCancellationRequested();
        }

        if (allGroupsResult.Status == StatusOperation.Success)
        {
            var currentUserGroupsIds = await _userGroupRelationshipsService.GetUserGroupsIdsAsync(_existUser.Id);

            // Keeps current groups that have no SID or are tied to some other connector; a
            // directory group linked only to this connector, or to none, is dropped unless the
            // directory still lists it. Example: the user is in 3 (no SID), 5 (SID, this connector
            // only) and 7 (SID, connector 9). The directory names resolve to 5 and 8. The new set
            // is 3, 7, 5, 8.
            var localExistGroupsIds = allGroupsResult.Result
                .Where(g => currentUserGroupsIds.Contains(g.Id)
                    && (string.IsNullOrEmpty(g.ActiveDirectorySid) || g.Connectors.Any(c => c.Id != _userConnectorId)))
                .Select(g => g.Id);

            var adUserGroupsResult = await _userGroupService.GetUserGroupsByNamesAsync(_importUser.Groups, _cToken);

            if (adUserGroupsResult.Status == StatusOperation.Success)
            {
                var adGroupsIds = adUserGroupsResult.Result.Select(g => g.Id);
                // Union removes duplicates. If the name lookup does not succeed, no relationship
                // call is made and membership stays as it was.
                var newGroupsIds = localExistGroupsIds.Union(adGroupsIds).ToArray();

                await _userGroupRelationshipsService.AddOrUpdateGroupToUserAsync(_existUser.Id, newGroupsIds);
            }

            if (adUserGroupsResult.Status == StatusOperation.Aborted)
            {
                _cToken.ThrowIfCancellationRequested();
            }
        }

        return await base.DoImportGroupsUserAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportExternalHierarchyAsync()
    {
        // An empty hierarchy value leaves the existing claim untouched.
        if (!string.IsNullOrEmpty(_importUser.GroupHierarchy))
        {
            var claimsHelper = new UserClaimsHelper(_userManager, _existUser);
            await claimsHelper.UpdateActiveDirectoryGroupHierarchyClaim(_importUser.GroupHierarchy);
        }

        return await base.DoImportExternalHierarchyAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportExternalNameAsync()
    {
        // Both name claims are written even when the directory values are empty.
        var claimsHelper = new UserClaimsHelper(_userManager, _existUser);
        await claimsHelper.UpdateActiveDirectoryDistinguishedNameClaim(_importUser.DistinguishedName);
        await claimsHelper.UpdateActiveDirectorySAmAccountNameClaim(_importUser.SAmAccountName);

        return await base.DoImportExternalNameAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportReferencesConnectorAsync()
    {
        // A reference is added only when none exists for this user and connector, and it is saved
        // at once.
        var isReferenceExists = await _userConnectorService.IsUserConnectorReferencesExistsAsync(_existUser.Id, _userConnectorId, _cToken);
        
        if (!isReferenceExists)
        {
            var opResult = await _userConnectorService.AddUserConnectorReferenceByUserIdAsync(_existUser.Id, _userConnectorId, afterSaveChanges: true, _cToken);
            if (opResult.Status == StatusOperation.Exception)
            {
                // Only these two exception types become failures; any other exception or status
                // falls through to the success result.
                switch (opResult.Exception)
                {
                    case UserConnectorReferenceExistsException:
                        return new(ImportUserOperationEnum.DoImportReferencesConnector, "The user already has a reference for the source present");
                    
                    case UserConnectorReferenceNotFoundConnectorException:
                        return new(ImportUserOperationEnum.DoImportReferencesConnector, "Connector not found");
                }
            }
        }

        return await base.DoImportReferencesConnectorAsync();
    }

    public override async Task<ResultImportUserStrategy> DoImportActivateUserAsync()
    {
        // A no-tracking check with case-insensitive id comparison avoids loading the row when the
        // user is already active.
        var isInactive = await _identityContext.Users
            .AsNoTracking()
            .AnyAsync(x => x.Id.ToLower() == _existUser.Id.ToLower() && x.Inactive, _cToken);

        if (isInactive)
        {
            var user = await _identityContext.Users.Where(x => x.Id.ToLower() == _existUser.Id.ToLower()).FirstOrDefaultAsync(_cToken);
            
            // Copies the flag set by DoImportEvvivioUserAsync, so the row is reactivated only if
            // that step cleared it.
            user.Inactive = _existUser.Inactive;
            _identityContext.Users.Update(user);

            await _identityContext.SaveChangesAsync(_cToken);
        }

        return await base.DoImportActivateUserAsync();
    }

    public override IOperationResult<ApplicationUser> GetResult() => OperationResult.Success(_existUser);
}
