/*
 * Creates a new application account from one imported Active Directory user record by running a
 * series of step methods inherited from BaseImportUsersStrategy. The single ApplicationUser built
 * in the constructor is shared by every step. The first step persists it and gives it the "Basic"
 * role. Later steps attach groups, an external login, claims and a connector reference, and the
 * last step clears its inactive flag. A step that hits an error returns a failed
 * ResultImportUserStrategy naming that step; otherwise it returns whatever the base implementation
 * returns.
 */
using Hangfire;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Services.Identity;
using WelveLia.Application.Exceptions.UserConnector;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.DTOs.Core.Identity.UserGroup;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.SerializationTypes;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Interfaces.Services;
using WelveLia.Shared.Operations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace WelveLia.Services.Core.Identity.ImportLdapGroupAndUsers.Strategies
{
    public sealed class ImportNewUserStrategy : BaseImportUsersStrategy
    {
        private readonly PSDatabaseContext _identityContext;

        private readonly UserManager<ApplicationUser> _userManager;

        private readonly IUserGroupService<UserGroupDto> _userGroupService;

        private readonly IUserConnectorService<LdapUserConnectorDTO> _userConnectorService;

        private readonly ActiveDirectoryUserData _importUser;

        private readonly int _userConnectorId;

        private readonly CancellationToken _cToken;

        private readonly IUserGroupRelationshipsService _userGroupRelationshipsService;

        /// <summary>
        /// The account being imported, which every step reads or changes, so one strategy instance
        /// imports exactly one user.
        /// </summary>
        private readonly ApplicationUser _newUser;

        public ImportNewUserStrategy(
            PSDatabaseContext identityContext,
            UserManager<ApplicationUser> userManager,
            IUserGroupService<UserGroupDto> userGroupService,
            IUserConnectorService<LdapUserConnectorDTO> userConnectorService,
            ActiveDirectoryUserData importUser,
            int userConnectorId,
            IUserGroupRelationshipsService userGroupRelationshipsService,
            CancellationToken cToken) {
            _identityContext = identityContext;
            _userManager = userManager;
            _userGroupService = userGroupService;
            _userConnectorService = userConnectorService;
            _importUser = importUser;
            _userConnectorId = userConnectorId;
            _cToken = cToken;
            _userGroupRelationshipsService = userGroupRelationshipsService;

            // Inactive starts as true, so the account stays disabled until
            // DoImportActivateUserAsync runs after the other steps, and EmailConfirmed is set
            // without any confirmation step.
            _newUser = new ApplicationUser {
                UserName = _importUser.Name,
                DisplayName = importUser.DisplayName,
                Email = _importUser.Email,
                DateCreated = DateTime.UtcNow,
                EmailConfirmed = true,
                Inactive = true
            };
        }

        public override async Task<ResultImportUserStrategy> DoImportEvvivioUserAsync() {
            if (!string.IsNullOrEmpty(_importUser.Email)) {
                bool email_is_exists = await _userManager.Users
                    .AnyAsync(a => a.NormalizedEmail.ToLower() == _importUser.Email.ToLower(), _cToken);
                if (email_is_exists) {
                    return new ResultImportUserStrategy(
                        step: ImportUserOperationEnum.DoImportEvvivioUser,
                        errors: $"Пользователь с email {_importUser.Email} уже существует");
                }
            }
            // Creation persists _newUser, and every later step works on this stored user, so this
            // step has to run first.
            IdentityResult createNewUser = await _userManager.CreateAsync(_newUser);
            IdentityResult addToRoleResult = await _userManager.AddToRoleAsync(_newUser, "Basic");
            // If either call fails the step stops, but the error text is built from the creation
            // errors only.
            if (!createNewUser.Succeeded || !addToRoleResult.Succeeded) {
                return new ResultImportUserStrategy(
                    step: ImportUserOperationEnum.DoImportEvvivioUser,
                    errors: string.Join(" ", createNewUser.Errors.Select(s => s.Description)));
            }

            // Авто-привязка к AI-сотруднику
            try {
                // Guid.Parse needs the user id to be a GUID string. The link runs as a Hangfire
                // background job with CancellationToken.None, so it is not cancelled along with
                // this import. Any exception from parsing or enqueueing is caught and ignored, so
                // it never fails this step.
                var newUserId = Guid.Parse(_newUser.Id);
                BackgroundJob.Enqueue<IUserEmployeeLinkService>(
                    service => service.TryAutoLinkAsync(newUserId, CancellationToken.None));
            } catch (Exception) {
            }

            var result = await base.DoImportEvvivioUserAsync();
            return result;
        }

        public override async Task<ResultImportUserStrategy> DoImportGroupsUserAsync() {
            // A user with no directory groups is not an error, and the step goes straight to the
            // base result.
            if (_importUser.Groups == null || !_importUser.Groups.Any()) {
                return await base.DoImportGroupsUserAsync();
            }

            List<IOperationResult<UserGroupDto>> userGroupsOperations = new();

            // Groups are looked up by name one at a time, each lookup awaited before the next.
            foreach (string groupName in _importUser.Groups) {
                userGroupsOperations
                    .Add(await _userGroupService
                        .GetUserGroupsByNameAsync(groupName, _cToken));
            }

            // Partial matches are accepted. With groups "A", "B" and "C" where only "B" is found,
            // the user is linked to B alone and the others are not reported. The step fails only
            // when none of the names resolve, and then it lists every name separated by commas.
            if (userGroupsOperations.Any(x => x.Status == Shared.Operations.StatusOperation.Success)) {
                var groupIds = userGroupsOperations
                    .Where(x => x.Status == Shared.Operations.StatusOperation.Success)
                    .Select(x => x.Result.Id).ToArray();

                // All found group ids go to the relationships service in a single call, and a
                // failure reports that operation's exception message.
                var result = await _userGroupRelationshipsService.AddOrUpdateGroupToUserAsync(_newUser.Id, groupIds);
                if (result.Status != Shared.Operations.StatusOperation.Success) {
                    return new ResultImportUserStrategy(
                        step: ImportUserOperationEnum.DoImportGroupUser,
                        errors: result.Exception.Message);
                }
            } else {
                return new ResultImportUserStrategy(
                    step: ImportUserOperationEnum.DoImportGroupUser,
                    errors: $"Не найдены группы в системе: {string.Join(',', _importUser.Groups)}");
            }

            var result2 = await base.DoImportGroupsUserAsync();
            return result2;
        }

        public override async Task<ResultImportUserStrategy> DoImportLoginAsync() {
            // The directory SID becomes the provider key under the "Active Directory" login
            // provider, with the account name as display name, so the user can be found by
            // provider and SID.
            UserLoginInfo login_sid = new("Active Directory", _importUser.Sid, _importUser.Name);
            IdentityResult identityResult = await _userManager.AddLoginAsync(_newUser, login_sid);
            if (!identityResult.Succeeded) {
                return new ResultImportUserStrategy(
                    step: ImportUserOperationEnum.DoImportLogin,
                    errors: string.Join(" ", identityResult.Errors.Select(s => s.Description)));
            }

            var result = await base.DoImportLoginAsync();
            return result;
        }

        public override async Task<ResultImportUserStrategy> DoImportAuthClaimAsync() {
            var claimsHelper = new UserClaimsHelper(_userManager, _newUser);
            // The claim is written for _newUser through UserClaimsHelper, and any failure
            // descriptions are joined with spaces.
            IdentityResult operationResult = await claimsHelper.AddActiveDirectoryAuthClaim(value: true);
            if (!operationResult.Succeeded) {
                return new ResultImportUserStrategy(
                    step: ImportUserOperationEnum.DoImportAuthClaim,
                    errors: string.Join(" ", operationResult.Errors.Select(s => s.Description)));
            }

            var result = await base.DoImportAuthClaimAsync();
            return result;
        }

        public override async Task<ResultImportUserStrategy> DoImportExternalHierarchyAsync() {
            var claimsHelper = new UserClaimsHelper(_userManager, _newUser);
            // A missing or empty hierarchy skips the claim without an error.
            if (string.IsNullOrEmpty(_importUser.GroupHierarchy)) {
                return await base.DoImportExternalHierarchyAsync();
            }
            IdentityResult operationResult = await claimsHelper
                .AddActiveDirectoryGroupHierarchyClaim(_importUser.GroupHierarchy);
            if (!operationResult.Succeeded) {
                return new ResultImportUserStrategy(
                    step: ImportUserOperationEnum.DoImportExternalHierarchy,
                    errors: string.Join(" ", operationResult.Errors.Select(s => s.Description)));
            }

            var result = await base.DoImportExternalHierarchyAsync();
            return result;
        }

        public override async Task<ResultImportUserStrategy> DoImportExternalNameAsync() {
            var claimsHelper = new UserClaimsHelper(_userManager, _newUser);
            // Both claims are attempted even when the first fails, so the errors from both are
            // collected and joined into one message.
            IdentityResult addAdDistinguishedNameClaimResult = await claimsHelper.AddActiveDirectoryDistinguishedNameClaim(_importUser.DistinguishedName);
            IdentityResult addAdSAmAccountNameClaimResult = await claimsHelper
                .AddActiveDirectorySAmAccountNameClaim(_importUser.SAmAccountName);
            if (addAdDistinguishedNameClaimResult.Succeeded && addAdSAmAccountNameClaimResult.Succeeded) {
                var result = await base.DoImportExternalNameAsync();
                return result;
            }
            IEnumerable<string>[] operationErrors = [
                addAdDistinguishedNameClaimResult.Errors.Select(s => s.Description),
                addAdSAmAccountNameClaimResult.Errors.Select(s => s.Description)
            ];
            return new ResultImportUserStrategy(
                step: ImportUserOperationEnum.DoImportExternalName,
                errors: string.Join(" ", operationErrors.SelectMany(x => x)));
        }

        public override async Task<ResultImportUserStrategy> DoImportReferencesConnectorAsync() {
            // The reference is added only when it is absent, so repeating this step for the same
            // user and connector writes nothing new.
            bool isExists = await _userConnectorService
                .IsUserConnectorReferencesExistsAsync(_newUser.Id, _userConnectorId, _cToken);
            if (!isExists) {
                var operation = await _userConnectorService
                    .AddUserConnectorReferenceByUserIdAsync(_newUser.Id, _userConnectorId,
                        afterSaveChanges: true, _cToken);
                // Only these two exception types become step failures. Any other exception, or any
                // other status, falls through to the base implementation.
                if (operation.Status == Shared.Operations.StatusOperation.Exception) {
                    Exception catchException = operation.Exception;
                    if (catchException is UserConnectorReferenceExistsException) {
                        return new ResultImportUserStrategy(
                           step: ImportUserOperationEnum.DoImportReferencesConnector,
                           errors: "The user already has a reference for the source present");
                    } else if (catchException is UserConnectorReferenceNotFoundConnectorException) {
                        return new ResultImportUserStrategy(
                            step: ImportUserOperationEnum.DoImportReferencesConnector,
                            errors: "Connector not found");
                    }
                }
            }

            var result = await base.DoImportReferencesConnectorAsync();
            return result;
        }

        public override async Task<ResultImportUserStrategy> DoImportActivateUserAsync() {
            // Если пользователь в базе ещё неактивен, делаем его активным
            bool exists = await _identityContext.Users
                .AsNoTracking()
                .AnyAsync(x => x.Id.ToLower() == _newUser.Id.ToLower() && x.Inactive, _cToken);
            if (exists) {
                ApplicationUser user = await _identityContext.Users
                    .Where(x => x.Id.ToLower() == _newUser.Id.ToLower())
                    .FirstOrDefaultAsync(_cToken);
                user.Inactive = false;
                _identityContext.Users.Update(user);
                await _identityContext.SaveChangesAsync(_cToken);
            }

            var result = await base.DoImportActivateUserAsync();
            return result;
        }

        /// <summary>
        /// Always wraps the shared user in a success result, whatever the steps returned, so step
        /// outcomes are known only from their ResultImportUserStrategy values.
        /// </summary>
        public override IOperationResult<ApplicationUser> GetResult() {
            return OperationResult.Success(_newUser);
        }
    }
}
