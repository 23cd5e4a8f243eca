/*
 * Imports users into the identity store from directory connectors and from OpenID sign-ins. The
 * scheduled entry point loads every connector in one page and fetches directory data for the
 * enabled connectors that are not lazy. It can also refresh lazy connectors, which only re-read
 * users already linked to them, and the single-connector import uses the same helpers. Every
 * directory import ends in ImportCollectionDataAsync, which imports and audits groups, then users,
 * for each connector, adds counts and errors to a shared result object, and deactivates linked
 * users the directory did not return. OpenID import creates or updates one Identity user, then
 * links its external login and connector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Hangfire;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using NuGet.Packaging;

using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.Core.Identity.Users;
using WelveLia.Application.Exceptions.Concrete;
using WelveLia.Application.Exceptions.UserConnector;
using WelveLia.AI.Services.Identity;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.DTOs.Core.Identity.UserGroup;
using WelveLia.HangfireAddons;

using WelveLia.Infrastructure.Auth.Ldap;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services;
using WelveLia.Services.Core.Identity.ImportLdapGroupAndUsers.Helpers;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;

using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Shared.Operations;
using WelveLia.SerializationTypes;
using WelveLia.ViewModels.Paginator;

namespace WelveLia.Services
{
    /// <summary>
    /// Holds no per-call state of its own: results travel through ActiveDirectoryImportResultData
    /// objects that each public method creates and passes down to the helpers.
    /// </summary>
    public sealed class ImportUserService : IImportUserService
    {
        /// <summary>
        /// The constructor assigns the same context instance to this field and to _identityContext,
        /// so queries through either one share a single change tracker and connection.
        /// </summary>
        private readonly PSDatabaseContext _dbContext;

        private readonly IUserConnectorService<LdapUserConnectorDTO> userConnectorService;
        private readonly IImportGroupAndUsersService importGroupAndUsersService;
        private readonly ISecurityAuditService securityAuditService;
        private readonly ILdapProvider ldapProvider;
        /// <summary>
        /// The same object as _dbContext. The lazy-import code uses this name for Users queries and
        /// _dbContext for UserConnectorReferences queries.
        /// </summary>
        private readonly PSDatabaseContext _identityContext;
        private readonly IUsersService usersService;
        private readonly IStringLocalizer<SharedResource> localizer;
        private readonly IUserEmployeeLinkService _userEmployeeLinkService;
        private readonly ILogger<ImportUserService> _logger;
        /// <summary>
        /// ASP.NET Core Identity manager, used only by the OpenID path to find, create and update
        /// users, add roles and add external logins.
        /// </summary>
        private readonly UserManager<ApplicationUser> userManager;
        

        public ImportUserService(
            PSDatabaseContext dbContext, 
            UserManager<ApplicationUser> userManager, 
            IUserConnectorService<LdapUserConnectorDTO> userConnectorService, 
            IImportGroupAndUsersService importGroupAndUsersService, 
            ISecurityAuditService securityAuditService, 
            ILdapProvider ldapProvider, 
            IUsersService usersService, 
            IStringLocalizer<SharedResource> localizer, 
            IUserEmployeeLinkService userEmployeeLinkService,
            ILogger<ImportUserService> logger)
        {
            this.userManager = userManager;
            this.userConnectorService = userConnectorService;
            this.importGroupAndUsersService = importGroupAndUsersService;
            this.securityAuditService = securityAuditService;
            this.ldapProvider = ldapProvider;
            this.usersService = usersService;
            this.localizer = localizer;
            this._userEmployeeLinkService = userEmployeeLinkService;
            this._logger = logger;
            _dbContext = dbContext;
            _identityContext = dbContext;
        }

        /// <summary>
        /// Allows only one import operation at a time.
        /// </summary>
        private static readonly SemaphoreSlim ImportSemaphore = new(1, 1);

        /// <summary>
        /// Hangfire retries a failed job up to three times and then marks it failed. A run that
        /// returns an Error result has not thrown, so it does not trigger these retries.
        /// </summary>
        [AutomaticRetry(Attempts = 3, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
        [SkipConcurrentExecution(60)] // A new run is skipped while an import is already running.
        public async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportUsersFromActiveDirectory(bool includeUsersFromLazyConnectors, CancellationToken cancellationToken)
        {
            // Acquired before the try block: if cancellation makes WaitAsync throw, the semaphore
            // was never taken and the finally block never releases it.
            await ImportSemaphore.WaitAsync(cancellationToken);

            var importResultData = new ActiveDirectoryImportResultData();

            try
            {
                // The count sizes the single page requested below, so that every connector comes
                // back in one call.
                var connectorsCountResult = await userConnectorService.GetConnectorsCountAsync(cancellationToken);

                switch (connectorsCountResult.Status)
                {
                    case StatusOperation.Exception:
                        return OperationResult.Error<ActiveDirectoryImportResultData>(connectorsCountResult.Exception!);
                    case StatusOperation.NotFound:
                    // Zero connectors, or a NotFound status, ends the run as a success with all
                    // counts at zero.
                    case StatusOperation.Success when connectorsCountResult.Result == 0:
                        return OperationResult.Success(importResultData);
                }

                // Example: a count of 7 requests page 1 with 7 items per page, which holds every
                // connector as long as none is added between the two calls.
                var connectorsResult = await userConnectorService
                    .GetAllConnectorsAsync(new BasePaginator()
                    {
                        Pager = new Pager()
                        {
                            CountOnPage = connectorsCountResult.Result,
                            CurrentPage = 1
                        },
                        SearchText = string.Empty
                    }, cancellationToken);

                List<LdapUserConnectorDTO> enabledConnectors;

                switch (connectorsResult.Status)
                {
                    case StatusOperation.Success:
                        // Lazy connectors are left out here because the lazy pass below handles
                        // them separately.
                        enabledConnectors = connectorsResult.Result
                            .Where(x => x.Connector.IsEnabled && !x.UseLazyLoad)
                            .ToList();
                        break;
                    case StatusOperation.Exception: return OperationResult.Error<ActiveDirectoryImportResultData>(connectorsResult.Exception!);
                    case StatusOperation.Aborted: return OperationResult.Abort<ActiveDirectoryImportResultData>();
                    // Statuses not listed, such as NotFound, throw here. The catch below turns the
                    // exception into an Error result.
                    default: throw new ArgumentOutOfRangeException();
                }

                // With no eager connectors, the run only continues when the lazy pass was
                // requested.
                if (enabledConnectors.Count == 0 && !includeUsersFromLazyConnectors)
                    return OperationResult.Success(importResultData);

                var importResult = await GetADUsersByConnectorsAsync(enabledConnectors, cancellationToken);

                CollectionActiveDirectoryImportData importData;

                switch (importResult.Status)
                {
                    case StatusOperation.Success:
                        importData = importResult.Result;
                        break;
                    case StatusOperation.Exception: return OperationResult.Error<ActiveDirectoryImportResultData>(importResult.Exception!);
                    case StatusOperation.Aborted: return OperationResult.Abort<ActiveDirectoryImportResultData>();
                    // NotFound comes from GetADUsersByConnectorsAsync when the provider reports no
                    // enabled connector, so it is treated as an empty data set rather than a
                    // failure.
                    case StatusOperation.NotFound:
                        importData = new CollectionActiveDirectoryImportData();
                        break;
                    default: throw new ArgumentOutOfRangeException();
                }

                if (importData.IsEmpty() && !includeUsersFromLazyConnectors)
                    return OperationResult.Success(importResultData);

                // Fills importResultData in place with counts and errors. It may also deactivate
                // users who are linked to these connectors but missing from the directory data.
                await ImportCollectionDataAsync(importData, importResultData, cancellationToken);

                if (includeUsersFromLazyConnectors)
                {
                    var lazyImportResult = await ImportUsersByAllLazyConnectorsAsync(cancellationToken);

                    // The merge treats a null argument as zero counts and no errors. It is called
                    // whatever status the lazy pass returned, and the run still ends with a
                    // Success status.
                    importResultData = GetMergedResultImportData(importResultData, lazyImportResult.Result);
                }
            }
            catch (Exception e)
            {
                // Any exception inside the run, including ones thrown by the switch defaults,
                // becomes an Error result instead of propagating to Hangfire.
                return OperationResult.Error<ActiveDirectoryImportResultData>(e);
            }
            finally
            {
                ImportSemaphore.Release();
            }

            return OperationResult.Success(importResultData);
        }

        /// <summary>
        /// Matches the user first by the "OpenID" external login with the token subject, then by
        /// user name. New or newly claimed users are written inside a transaction scope, while
        /// users already linked to the login are simply updated.
        /// </summary>
        public async Task<ApplicationUser> ImportOpenIdUserAsync(OpenIdUserDataDTO userData, int connectorId, CancellationToken cancellationToken)
        {
            // The subject stays the stable key for returning users, so later changes to name or
            // email in the provider update the same account.
            var existingUserFromOpenIdProvider = await userManager.FindByLoginAsync("OpenID", userData.Sub);

            if (existingUserFromOpenIdProvider is null)
            {
                // A local account with the same user name is reused and gets the OpenID login
                // attached, instead of a duplicate account being created.
                var existingUserFromAnotherSource = await userManager.FindByNameAsync(userData.Name);

                // Disposing the scope without Complete aborts the transaction, so any exception
                // thrown below leaves the writes of resources enlisted in it uncommitted.
                using var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

                // The existing user's id is passed so that its own current email does not count as
                // taken. For a new user the id is null.
                await usersService.EnsureEmailIsFreeAsync(userData.Email, existingUserFromAnotherSource?.Id, cancellationToken);

                // Example: DisplayName "" and Name "jdoe" gives the display name "jdoe".
                var displayName = string.IsNullOrEmpty(userData.DisplayName) ? userData.Name : userData.DisplayName;

                if (existingUserFromAnotherSource is not null)
                {
                    existingUserFromAnotherSource.EmailConfirmed = true;
                    existingUserFromAnotherSource.UserName = userData.Name;
                    existingUserFromAnotherSource.Email = userData.Email;
                    existingUserFromAnotherSource.DisplayName = displayName;
                }

                var user = existingUserFromAnotherSource ?? new ApplicationUser()
                {
                    UserName = userData.Name,
                    DisplayName = displayName,
                    Email = userData.Email,
                    DateCreated = DateTime.UtcNow,
                    Inactive = false,
                    EmailConfirmed = true
                };

                var isNewUser = existingUserFromAnotherSource is null;

                // Both branches return an IdentityResult, checked the same way below.
                var addUserResult = isNewUser 
                    ? await userManager.CreateAsync(user) 
                    : await userManager.UpdateAsync(user);

                if(!addUserResult.Succeeded)
                {
                    // Joins every Identity error description with spaces into a single exception
                    // message.
                    var errors = string.Join(" ", addUserResult.Errors.Select(s => s.Description));
                    throw new Exception(errors);
                }

                if (isNewUser)
                {
                    // Only newly created accounts get the "Basic" role. An account that is taken
                    // over keeps the roles it already has.
                    var roleResult = await userManager.AddToRoleAsync(user, "Basic");
                    if (!roleResult.Succeeded)
                    {
                        var errors = string.Join(" ", roleResult.Errors.Select(s => s.Description));
                        throw new Exception(errors);
                    }
                }

                var result = await userManager.AddLoginAsync(user,
                    new UserLoginInfo("OpenID", userData.Sub, userData.Name));

                if (!result.Succeeded)
                {
                    var errors = string.Join(" ", result.Errors.Select(s => s.Description));
                    throw new Exception(errors);
                }

                if (isNewUser)
                {
                    // Runs before Complete, so a failed connector link also rolls back the new
                    // account and its login.
                    await LinkNewUserToConnectorAsync(user.Id, connectorId);
                }
                
                scope.Complete();

                // Auto-linking runs after the scope is completed and uses CancellationToken.None.
                // A failure here is only logged, so the imported user is still returned.
                if (existingUserFromAnotherSource is null)
                {
                    try
                    {
                        // Guid.Parse throws if the Identity id is not a GUID string. That
                        // exception is caught and logged along with any failure from the link
                        // service.
                        var newUserId = Guid.Parse(user.Id);
                        await _userEmployeeLinkService.TryAutoLinkAsync(newUserId, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "OpenID import auto-link не удался для пользователя {UserId}", user.Id);
                    }
                }

                return user;
            }
            else
            {
                // Returning users skip the transaction scope: only an update of the user row
                // happens here.
                var displayName = string.IsNullOrEmpty(userData.DisplayName) ? userData.Name : userData.DisplayName;

                // Compared without regard to case, so a change of letter case alone does not
                // trigger the check that the email is free.
                var emailChanged = !string.Equals(existingUserFromOpenIdProvider.Email, userData.Email,
                    StringComparison.OrdinalIgnoreCase);

                if (emailChanged)
                {
                    await usersService.EnsureEmailIsFreeAsync(userData.Email, existingUserFromOpenIdProvider.Id, cancellationToken);
                }

                existingUserFromOpenIdProvider.UserName = userData.Name;
                existingUserFromOpenIdProvider.Email = userData.Email;
                existingUserFromOpenIdProvider.DisplayName = displayName;

                var result = await userManager.UpdateAsync(existingUserFromOpenIdProvider);

                if (!result.Succeeded)
                {
                    var errors = string.Join(" ", result.Errors.Select(s => s.Description));
                    throw new Exception(errors);
                }

                return existingUserFromOpenIdProvider;
            }
        }

        /// <summary>
        /// Turns the status of the connector-reference call into either a normal return or an
        /// exception, so the OpenID import aborts its scope on any failure.
        /// </summary>
        private async Task LinkNewUserToConnectorAsync(string userId, int connectorId)
        {
            var result = await userConnectorService.AddUserConnectorReferenceByUserIdAsync(userId, connectorId, true);

            switch (result.Status)
            {
                case StatusOperation.Success:
                    return;
                case StatusOperation.Exception:
                    if (result.Exception is UserConnectorReferenceNotFoundConnectorException)
                    {
                        // The not-found case is rethrown as the same exception type with a
                        // localized message.
                        throw new UserConnectorReferenceNotFoundConnectorException(localizer["UserConnectorNotFound"]);
                    }

                    // Other exceptions are wrapped and kept as the inner exception. Statuses other
                    // than Success and Exception fall to the default branch below.
                    throw new InvalidOperationException($"User {userId} was not linked to OpenID connector {connectorId}.", result.Exception);
                default:
                    throw new InvalidOperationException($"User {userId} was not linked to OpenID connector {connectorId}: {result.Status}.");
            }
        }

        /// <summary>
        /// Hangfire's distributed-lock filter with a zero-second timeout: if another execution of
        /// this job holds the lock, this one fails at once instead of waiting.
        /// </summary>
        [DisableConcurrentExecution(0)]
        public async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserConcurrentDisabledAsync(
            LdapUserConnectorDTO userData,
            CancellationToken cToken)
        {
            return await ImportLdapUserAsync(userData, cToken);
        }

        /// <summary>
        /// Imports one connector. Lazy connectors only refresh their already linked users. Other
        /// connectors fetch their full directory data, and empty data counts as an error instead of
        /// the silent success the scheduled run returns.
        /// </summary>
        public async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserAsync(LdapUserConnectorDTO userData, CancellationToken cToken)
        {
            var importResultData = new ActiveDirectoryImportResultData();

            if (userData.UseLazyLoad)
            {
                // This call returns NotFound only when UseLazyLoad is not true, which cannot
                // happen inside this branch.
                var lazyImportResult = await ImportLdapUsersByLazyConnectorAsync(userData, cToken);

                return lazyImportResult.Status switch
                {
                    StatusOperation.Success => OperationResult.Success(lazyImportResult.Result),
                    StatusOperation.Exception => OperationResult.Error<ActiveDirectoryImportResultData>(lazyImportResult.Exception!),
                    StatusOperation.Aborted => OperationResult.Abort<ActiveDirectoryImportResultData>(),
                    _ => throw new ArgumentOutOfRangeException()
                };
            }

            // Not wrapped in try/catch, so exceptions from the provider or from
            // ImportCollectionDataAsync reach the caller.
            var importResult = await GetLdapUsersByConnectorAsync(userData, cToken);

            switch (importResult.Status)
            {
                case StatusOperation.Success:
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error<ActiveDirectoryImportResultData>(importResult.Exception!);
                case StatusOperation.Aborted:
                    return OperationResult.Abort<ActiveDirectoryImportResultData>();
                default:
                    throw new ArgumentOutOfRangeException();
            }

            if (importResult.Result.IsEmpty())
            {
                return OperationResult.Error<ActiveDirectoryImportResultData>(
                      new EmptyDataImportLdapException(
                          $"The current connection and catalog does not contain data for importing users. Check the connection settings"));
            }

            await ImportCollectionDataAsync(importResult.Result, importResultData, cToken);

            return OperationResult.Success(importResultData);
        }

        /// <summary>
        /// The `!= true` check covers both a null connector and a connector that is not lazy.
        /// </summary>
        private async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUsersByLazyConnectorAsync(LdapUserConnectorDTO lazyConnector, CancellationToken cToken = default)
        {
            if(lazyConnector?.UseLazyLoad != true) 
                return OperationResult.NotFound<ActiveDirectoryImportResultData>();

            var importResultData = new ActiveDirectoryImportResultData();
            
            try
            {
                // Collects the ids of every user referenced by this connector. The next query
                // keeps only the active ones.
                var referencedUsersIds = await _dbContext.UserConnectorReferences
                    .Include(ucr => ucr.Connector)
                    .Where(ucr => ucr.Connector.Id == lazyConnector.Connector.Id)
                    .Select(ucr => ucr.UserId)
                    .ToListAsync(cToken);

                // Inactive users are left out, so a lazy refresh does not re-read users who are
                // already deactivated.
                var existingUsernames = await _identityContext.Users
                    .Where(u => referencedUsersIds.Contains(u.Id) && !u.Inactive)
                    .Select(u => u.UserName)
                    .ToListAsync(cToken);

                // The provider is queried only for these user names, not for the full directory.
                var usersImportResult = await ldapProvider
                    .GetActiveDirectoryUsersByUserNamesAsync(lazyConnector, existingUsernames, cToken);

                switch (usersImportResult.Status)
                {
                    case StatusOperation.Success:
                        break;
                    case StatusOperation.Exception:
                        return OperationResult.Error<ActiveDirectoryImportResultData>(usersImportResult.Exception!);
                    case StatusOperation.Aborted:
                        return OperationResult.Abort<ActiveDirectoryImportResultData>();
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // Empty data returns an error before ImportCollectionDataAsync runs, so no linked
                // users get deactivated on an empty response.
                if (usersImportResult.Result.IsEmpty())
                    return OperationResult.Error<ActiveDirectoryImportResultData>(
                        new EmptyDataImportLdapException($"The current connection and catalog does not contain data for importing users. Check the connection settings"));

                // Linked users whose names were requested but are missing from the returned data
                // can be deactivated by this call.
                await ImportCollectionDataAsync(usersImportResult.Result, importResultData, cToken);

            }
            catch (Exception e)
            {
                return OperationResult.Error<ActiveDirectoryImportResultData>(e);
            }

            return OperationResult.Success(importResultData);
        }

        [AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Delete)]
        [SkipConcurrentExecution(600)] // A new run is skipped while one is already running.
        private Task<OperationResult<CollectionActiveDirectoryImportData>> GetLdapUsersByConnectorAsync(LdapUserConnectorDTO setting, CancellationToken cToken = default)
        {
            // Wraps the single connector in an array, because the provider takes a list of
            // connectors.
            return ldapProvider.GetActiveDirectoryUsersAsync(new[] { setting }, cToken);
        }

        /// <summary>
        /// Adds one connector's results to the shared totals: new and updated users count only with
        /// a Success status, and the total counts every entry, failed ones included.
        /// </summary>
        private static void GetResultImport(
            Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)> importGroups,
            Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ApplicationUser>)> importUsers,
            ActiveDirectoryImportResultData importResultData)
        {
            importResultData.SuccessfullyImportedUsersCount +=
                importUsers.Count(x => x.Value.Item2.Status == StatusOperation.Success && x.Value.Item1 == TypeOperationResult.New);

            importResultData.SuccessfullyModifiedUsersCount +=
                importUsers.Count(x => x.Value.Item2.Status == StatusOperation.Success && x.Value.Item1 == TypeOperationResult.Update);

            importResultData.TotalImportedUsersCount += importUsers.Count;

            // Failed groups are grouped by name and their messages joined with "; ". Example: two
            // failures for group "Sales" give the key "Error with import group = Sales" with the
            // value "msgA; msgB".
            importResultData.UserImportErrors.AddRange(importGroups
                .Where(x => x.Value.Item2.Status == StatusOperation.Exception)
                .GroupBy(x => x.Key.Name)
                .Select(x => new { Key = "Error with import group = " + x.Key, Value = string.Join("; ", x.Select(v => v.Value.Item2.Exception.Message)) })
                .ToDictionary(k => k.Key, v => v.Value));

            // Same shape for users, under keys that start with "Error with import user = ".
            importResultData.UserImportErrors.AddRange(importUsers
                .Where(x => x.Value.Item2.Status == StatusOperation.Exception)
                .GroupBy(x => x.Key.Name)
                .Select(x => new { Key = "Error with import user = " + x.Key, Value = string.Join("; ", x.Select(v => v.Value.Item2.Exception.Message)) })
                .ToDictionary(k => k.Key, v => v.Value));
        }

        /// <summary>
        /// ImportData[i] and Connectors[i] are read together, so both lists must be in the same
        /// order and Connectors must have at least as many items as ImportData.
        /// </summary>
        private async Task ImportCollectionDataAsync(CollectionActiveDirectoryImportData importByConnectors, ActiveDirectoryImportResultData importResultData, CancellationToken cToken = default)
        {
            var importedUsers = new List<ApplicationUser>();
            var anyUserImportFailed = false;
            
            for (var i = 0; i < importByConnectors.ImportData.Count; i++)
            {
                var importData = importByConnectors.ImportData[i];
                // A new audit helper is created for each connector.
                var auditImport = new ImportAuditHelper(securityAuditService);

                // For each connector, groups are imported and audited before its users.
                var importGroups = await importGroupAndUsersService.ImportGroupsAsync(importData.ActiveDirectoryImportedGroups, importByConnectors.Connectors[i], cToken);
                await auditImport.AuditImportGroupResult(importGroups);

                var importUsers = await importGroupAndUsersService.ImportUsersAsync(importData.ActiveDirectoryImportedUsers, importByConnectors.Connectors[i], false, cToken);
                await auditImport.AuditImportUsersResult(importUsers);

                // Only successful results are collected. This list decides who counts as still
                // present in the directory when deactivating.
                importedUsers.AddRange(importUsers.Values
                    .Where(v => v.Item2.Status == StatusOperation.Success)
                    .Select(v => v.Item2.Result!));

                // Flags the run when the result has fewer entries than the source users. Example:
                // 10 users sent and 9 entries returned sets the flag. Entries with an Exception
                // status still count toward the 10.
                anyUserImportFailed |= importUsers.Count < importData.ActiveDirectoryImportedUsers.Count;

                GetResultImport(importGroups, importUsers, importResultData);
            }

            // Deactivation runs only once, after all connectors, and only if no connector came
            // back short. It receives all the connectors and every successful user together.
            if (!anyUserImportFailed)
                await DeactivateDeletedUsersAsync(importByConnectors.Connectors, importedUsers, cToken);
        }

        /// <summary>
        /// Deactivates active users who are referenced by any of the given connectors but are not
        /// among the successfully imported users.
        /// </summary>
        private async Task DeactivateDeletedUsersAsync(IEnumerable<AbstractUserConnectorDTO> connectors,
            IList<ApplicationUser> importedUsers, CancellationToken cancelToken = default)
        {
            // userIds and connectorIds are deferred sequences that the query below reads when it
            // runs. A user whose entry came back with an Exception status is not in this list, so
            // it counts as missing.
            var userIds = importedUsers.Select(x => x.Id);

            var connectorIds = connectors.Select(x => x.Id);

            var deactivatedUsersIds = await _dbContext.UserConnectorReferences
                .Where(x => x.User.Inactive == false)
                .Where(x => !userIds.Contains(x.UserId))
                .Where(x => connectorIds.Contains(x.Connector.Id))
                .Select(x => x.UserId)
                .ToArrayAsync(cancelToken);

            // Nothing to deactivate, so the bulk update and its reason text are skipped.
            if (deactivatedUsersIds.Length == 0)
                return;

            var connectorsText = string.Join(", ", connectors.Select(c => "'" + c.Connector.Name + "'" ));

            // Example: connectors named A and B give "Reason: User(s) not found in AD based on
            // 'A', 'B' connections queries."
            var reason = $"Reason: User(s) not found in AD based on {connectorsText} connections queries.";

            await usersService.BulkUpdateInactiveFieldForUsersAsync(deactivatedUsersIds, true, reason, cancelToken);
        }

        /// <summary>
        /// Builds a new result object: counts are summed with null treated as zero, and error
        /// dictionaries are combined.
        /// </summary>
        private static ActiveDirectoryImportResultData GetMergedResultImportData(
            ActiveDirectoryImportResultData importResultData1,
            ActiveDirectoryImportResultData importResultData2)
        {
            var errors = new Dictionary<string, string>();

            if (importResultData1 is not null)
            {
                foreach (var err in importResultData1.UserImportErrors)
                {
                    // TryAdd keeps the first value for a key, so on a duplicate key the error from
                    // the first argument wins over the second.
                    errors.TryAdd(err.Key, err.Value);
                }
            }

            if (importResultData2 is not null)
            {
                foreach (var err in importResultData2.UserImportErrors)
                {
                    errors.TryAdd(err.Key, err.Value);
                }
            }

            return new ActiveDirectoryImportResultData
            {
                TotalImportedUsersCount = (importResultData1?.TotalImportedUsersCount ?? 0) + (importResultData2?.TotalImportedUsersCount ?? 0),
                SuccessfullyImportedUsersCount = (importResultData1?.SuccessfullyImportedUsersCount ?? 0) + (importResultData2?.SuccessfullyImportedUsersCount ?? 0),
                SuccessfullyModifiedUsersCount = (importResultData1?.SuccessfullyModifiedUsersCount ?? 0) + (importResultData2?.SuccessfullyModifiedUsersCount ?? 0),
                UserImportErrors = errors
            };
        }

        /// <summary>
        /// Returns NotFound without querying any connector when the provider reports no enabled
        /// connector.
        /// </summary>
        private async Task<IOperationResult<CollectionActiveDirectoryImportData>> GetADUsersByConnectorsAsync(
            IEnumerable<LdapUserConnectorDTO> connectors,
            CancellationToken cancelToken = default)
        {
            var importEnabled = await ldapProvider.IsAnyConnectorEnabledAsync(cancelToken);

            return importEnabled
                    ? await ldapProvider.GetActiveDirectoryUsersAsync(connectors, cancelToken)
                    : OperationResult.NotFound<CollectionActiveDirectoryImportData>();
        }

        /// <summary>
        /// Refreshes every enabled lazy connector that has linked users, one connector at a time,
        /// and adds everything into one result object.
        /// </summary>
        private async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportUsersByAllLazyConnectorsAsync(CancellationToken cToken)
        {
            var importResultData = new ActiveDirectoryImportResultData();

            try
            {
                var importResult = await userConnectorService.GetConnectorsCountAsync(cToken);

                switch(importResult.Status)
                {
                    case StatusOperation.Exception: return OperationResult.Error<ActiveDirectoryImportResultData>(importResult.Exception!);
                    case StatusOperation.NotFound:
                    case StatusOperation.Success when importResult.Result == 0: 
                        // Unlike the scheduled run, zero connectors gives NotFound here, which the
                        // caller merges as an empty result.
                        return OperationResult.NotFound<ActiveDirectoryImportResultData>();
                }

                var enabledConnectorsResult = await userConnectorService
                    .GetAllConnectorsAsync(new BasePaginator()
                    {
                        Pager = new Pager()
                        {
                            CountOnPage = importResult.Result,
                            CurrentPage = 1
                        }, 
                        SearchText = string.Empty
                    }, cToken);
                
                switch(enabledConnectorsResult.Status)
                {
                    case StatusOperation.Success:
                        var lazyConnectors = enabledConnectorsResult.Result
                            .Where(x => x.Connector.IsEnabled && x.UseLazyLoad)
                            .ToList();
                        
                        if(lazyConnectors.Count == 0) 
                            return OperationResult.NotFound<ActiveDirectoryImportResultData>();
                        
                        var enabledLazyConnectorsIds = lazyConnectors.Select(c => c.Connector.Id);

                        // Only connectors with at least one reference become dictionary keys, so
                        // enabled lazy connectors with no linked users are skipped.
                        var usersIdsByConnectorId = await _dbContext.UserConnectorReferences
                            .Include(ucr => ucr.Connector)
                            .Where(ucr => enabledLazyConnectorsIds.Contains(ucr.Connector.Id))
                            .GroupBy(ucr => ucr.Connector.Id)
                            .ToDictionaryAsync(a => a.Key, a => a.Select(u => u.UserId).ToList(), cToken);

                        foreach (var connectorId in usersIdsByConnectorId.Keys)
                        {
                            // Unlike the single-connector lazy import, inactive users are not
                            // filtered out here, so their names are also sent to the provider.
                            var existingUsernames = await _identityContext.Users
                                .Where(u => usersIdsByConnectorId[connectorId].Contains(u.Id))
                                .Select(u => u.UserName)
                                .ToListAsync(cToken);

                            var usersImportResult = await ldapProvider
                                .GetActiveDirectoryUsersByUserNamesAsync(lazyConnectors.Find(c => c.Connector.Id == connectorId), existingUsernames, cToken);

                            switch (usersImportResult.Status)
                            {
                                case StatusOperation.Success:
                                    break;
                                case StatusOperation.Exception:
                                    // An error or abort for one connector ends the pass. Data
                                    // already imported for earlier connectors stays written, but
                                    // their counts are not returned.
                                    return OperationResult.Error<ActiveDirectoryImportResultData>(usersImportResult.Exception!);
                                case StatusOperation.Aborted:
                                    return OperationResult.Abort<ActiveDirectoryImportResultData>();
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }

                            // Unlike the single-connector lazy path, an empty result is not
                            // rejected before it is passed on here.
                            await ImportCollectionDataAsync(usersImportResult.Result, importResultData, cToken);
                        }

                        break;
                    case StatusOperation.Exception: return OperationResult.Error<ActiveDirectoryImportResultData>(enabledConnectorsResult.Exception!);
                    case StatusOperation.Aborted: return OperationResult.Abort<ActiveDirectoryImportResultData>();
                    default: throw new ArgumentOutOfRangeException();
                }
            }
            catch(Exception e)
            {
                // Exceptions, including those from the switch defaults, are returned as an Error
                // result.
                return OperationResult.Error<ActiveDirectoryImportResultData>(e);
            }

            return OperationResult.Success(importResultData);
        }
    }
}
