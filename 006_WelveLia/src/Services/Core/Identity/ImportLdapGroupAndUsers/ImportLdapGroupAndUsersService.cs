/*
 * Imports directory groups and users into the application's own user groups and identity accounts.
 * Groups are matched to existing ones by directory SID and either created or updated with the
 * imported name, and the connector is attached in both cases. Users are matched first by external
 * login, then by user name, and a new-user or existing-user strategy runs a fixed chain of import
 * steps that stops at the first step that does not complete. The batch user import runs all
 * per-user work inside one database transaction, logs and skips users whose import fails, and
 * rolls back only when an exception escapes.
 */
using System.Diagnostics.CodeAnalysis;
using Mapster;
using MapsterMapper;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.DTOs.Core.Identity.UserGroup;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.SerializationTypes;
using WelveLia.Services.Core.Identity.ImportLdapGroupAndUsers.Strategies;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Shared.Interfaces.Services;
using WelveLia.Shared.Operations;


namespace WelveLia.Services.Core.Identity.ImportLdapGroupAndUsers;

/// <summary>
/// Groups are written through the user group service, while users go through strategy objects that
/// share this service's database context, user manager and group services.
/// </summary>
public sealed class ImportLdapGroupAndUsersService:IImportGroupAndUsersService
{
    private readonly PSDatabaseContext _identityContext;
    private readonly IMapper _mapper;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IUserGroupService<UserGroupDto> _userGroupService;
    private readonly IUserConnectorService<LdapUserConnectorDTO> _userConnectorService;
    /// <summary>
    /// Not readonly: each ImportOneUserAsync call replaces it with a strategy for that user, so it
    /// holds state from the most recent call only.
    /// </summary>
    private BaseImportUsersStrategy _userStrategy;
    private readonly IUserGroupRelationshipsService _userGroupRelationshipsService;
    private readonly IAuditService _auditService;
    private readonly ILogger<ImportLdapGroupAndUsersService> _logger;
    private readonly LdapSettings _ldapSettings;

    public ImportLdapGroupAndUsersService(
        PSDatabaseContext identityContext,
        IMapper mapper,
        UserManager<ApplicationUser> userManager,
        IUserGroupService<UserGroupDto> userGroupService,
        IUserConnectorService<LdapUserConnectorDTO> userConnectorService,
        IUserGroupRelationshipsService userGroupRelationshipsService,
        IAuditService auditService,
        ILogger<ImportLdapGroupAndUsersService> logger,
        IOptions<LdapSettings> ldapSettings)
    {
        _identityContext = identityContext;
        _mapper = mapper;
        _userManager = userManager;
        _userGroupRelationshipsService = userGroupRelationshipsService;
        _userGroupService = userGroupService;
        _userConnectorService = userConnectorService;
        _userGroupRelationshipsService = userGroupRelationshipsService;
        _auditService = auditService;
        _logger = logger;
        _ldapSettings = ldapSettings.Value;
    }

    /// <summary>
    /// Any lookup status other than Success or Exception leaves existGroup null, so the group is
    /// created. Unlike ImportGroupsAsync, the new group keeps the imported name unchanged.
    /// </summary>
    public async Task<(IActiveDirectoryData group, (TypeOperationResult, IOperationResult<UserGroupDto>))> ImportOneGroupAsync(ActiveDirectoryGroupData group, int userConnectorId, CancellationToken cToken = default)
    {
        UserGroupDto? existGroup = null;
        var groups = await _userGroupService.GetUserGroupsBySidNameAsync(group.Sid, cToken);

        switch (groups.Status)
        {
            case StatusOperation.Success:
                existGroup = groups.Result;
                break;
            case StatusOperation.Exception:
                // A failed lookup is returned as the group's outcome, labelled New, and nothing is
                // written.
                return (group, (TypeOperationResult.New, groups));
        }

        if (existGroup is null)
        {
            var mapGroup = _mapper.Map<ActiveDirectoryGroupData,UserGroupDto>(group);
            // The connector is referenced by id only, with an empty name and the Ldap type.
            mapGroup.Connectors.Add(new ConnectorDto() { Id = userConnectorId, Name = "", Type = UserConnectorType.Ldap });
            var responseCreateGroup = await _userGroupService.CreateUserGroupAsync(mapGroup, cToken);
            return (group, (TypeOperationResult.New, responseCreateGroup));
        }

        // The existing group's values are kept, and only its name is replaced by the directory
        // name.
        var dto = existGroup with { Name = group.Name };
        dto.Connectors.Add(new ConnectorDto() { Id = userConnectorId, Name = "", Type = UserConnectorType.Ldap });
        // The update is keyed by the stored group's Id, not by the SID.
        var responseExitUpdateGroup = await _userGroupService.UpdateUserGroupAsync(existGroup.Id, dto, cToken);
        return (group, (TypeOperationResult.Update, responseExitUpdateGroup));
    }

    /// <summary>
    /// Loads every stored group once, then creates or updates each imported group against that
    /// snapshot, keying each outcome by the imported group object.
    /// </summary>
    public async Task<Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)>> ImportGroupsAsync(IEnumerable<ActiveDirectoryGroupData> groups, AbstractUserConnectorDTO userConnector, CancellationToken cancelToken = default)
    {
        var resultList = new Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)>();
        // An empty input returns an empty dictionary without touching the group service.
        if (!groups.Any())
        {
            return resultList;
        }

        var ourGroupsResponse = await _userGroupService.GetAllUserGroupsAsync(cancelToken);
        switch (ourGroupsResponse.Status)
        {
            case StatusOperation.Exception:
                // A failure to load stored groups is reported as a single entry keyed by the first
                // imported group, and no group is processed.
                resultList.Add(groups.FirstOrDefault(), (TypeOperationResult.New, OperationResult.Error<UserGroupDto>(ourGroupsResponse.Exception)));
                return resultList;
            case StatusOperation.Aborted:
                // Throws only if the token is actually cancelled; otherwise execution falls
                // through and uses the response's Result.
                cancelToken.ThrowIfCancellationRequested();
                break;
        }

        // Names of all stored groups, including groups without a SID, are used so that a new group
        // does not reuse an existing name.
        var existUsersNames = ourGroupsResponse.Result.Select(g => g.Name).ToArray();
        // Only stored groups that carry a directory SID can match an imported group.
        var myGroupsAD = ourGroupsResponse.Result.Where(x => x.ActiveDirectorySid is not null).ToArray();

        foreach (var importedGroup in groups)
        {
            var existGroup = myGroupsAD.FirstOrDefault(f => f.ActiveDirectorySid == importedGroup.Sid);
            if (existGroup == null)
            {
                // Changes the caller's object, so the dictionary key and the caller both see the
                // adjusted name.
                importedGroup.Name = NamingHelper.GetNameToCopyPreview(importedGroup.Name, existUsersNames);
                var responseMapGroup = _mapper.Map<ActiveDirectoryGroupData, UserGroupDto>(importedGroup);
                responseMapGroup.Connectors.Add(ConnectorDto.FromId(userConnector.Connector.Id));
                var responseCreateGroup = await _userGroupService.CreateUserGroupAsync(responseMapGroup, cancelToken);
                // Dictionary.Add throws if an equal key is already present, for example if the
                // same group object appears twice in the input.
                resultList.Add(importedGroup, (TypeOperationResult.New, responseCreateGroup));
                continue;
            }

            var dto = existGroup with { Name = importedGroup.Name };
            dto.Connectors.Add(ConnectorDto.FromId(userConnector.Connector.Id));
            var responseExitUpdateGroup = await _userGroupService.UpdateUserGroupAsync(existGroup.Id, dto, cancelToken);
            resultList.Add(importedGroup, (TypeOperationResult.Update, responseExitUpdateGroup));
        }

        return resultList;
    }

    public async Task<(IActiveDirectoryData user, (TypeOperationResult, IOperationResult<ApplicationUser>))> ImportOneUserAsync(ActiveDirectoryUserData user, int userConnectorId, CancellationToken cToken = default)
    {
        // The external login is looked up under the provider name "Active Directory" with the SID
        // as key, and the user name is tried only if no login matches.
        ApplicationUser? existUser = await _userManager.FindByLoginAsync("Active Directory", user.Sid);
        existUser ??= await _userManager.FindByNameAsync(user.Name);

        // An existing account is updated in place, while a missing one is created by the new-user
        // strategy. Both strategies receive the same context and token.
        _userStrategy = existUser != null
            ? new ImportExistUserStrategy(
                _identityContext,
                _userManager,
                _userGroupService,
                _userConnectorService,
                existUser,
                user,
                userConnectorId,
                _userGroupRelationshipsService,
                cToken)
            : new ImportNewUserStrategy(
                _identityContext,
                _userManager,
                _userGroupService,
                _userConnectorService,
                user,
                userConnectorId,
                _userGroupRelationshipsService,
                cToken);

        var response = await DoImportUserAsync(_userStrategy);
        // The New/Update label reflects whether a matching account was found, not whether the
        // import succeeded.
        return (user, (existUser != null ? TypeOperationResult.Update : TypeOperationResult.New, response));
    }

    public async Task<Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ApplicationUser>)>> ImportUsersAsync(IEnumerable<ActiveDirectoryUserData> users, AbstractUserConnectorDTO userConnector, bool isAuth = false, CancellationToken cancelToken = default)
    {
        // Materialized once so that the input sequence is not enumerated again inside the
        // transaction.
        var importUsers = users.ToList();
        var result = new Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ApplicationUser>)>();

        // The transaction is opened on the context that is also passed to every strategy, so the
        // whole batch commits or rolls back as one unit.
        await using var transaction = await _identityContext.Database.BeginTransactionAsync(cancelToken);
        try
        {
            foreach (var user in importUsers)
            {
                var response = await ImportOneUserAsync(user, userConnector.Id, cancelToken);
                // A failed user is logged and left out of the result, and the loop continues, so
                // the commit below still runs for the remaining users.
                if (response.Item2.Item2.Status != StatusOperation.Success)
                {
                    _logger.LogError(response.Item2.Item2.Exception, "LDAP Error");
                    continue;
                }
                result.Add(response.Item1, response.Item2);
            }

            await transaction.CommitAsync(cancelToken);
        }
        catch
        {
            // Reached only when an exception escapes, for example cancellation or a Dictionary.Add
            // key clash. The original exception is rethrown afterwards.
            await transaction.RollbackAsync(cancelToken);
            throw;
        }

        return result;
    }

    /// <summary>
    /// Runs eight strategy steps in a fixed order, and each step runs only if every earlier step
    /// reported IsComplete. The first incomplete step's Error text is wrapped in an Exception and
    /// returned as an error result.
    /// </summary>
    private static async Task<IOperationResult<ApplicationUser>> DoImportUserAsync([NotNull] BaseImportUsersStrategy userStrategy)
    {
        var result = await userStrategy.DoImportEvvivioUserAsync();
        if (!result.IsComplete)
        {
            return OperationResult.Error<ApplicationUser>(new Exception(result.Error));
        }

        result = await userStrategy.DoImportGroupsUserAsync();
        if (!result.IsComplete)
        {
            return OperationResult.Error<ApplicationUser>(new Exception(result.Error));
        }

        result = await userStrategy.DoImportLoginAsync();
        if (!result.IsComplete)
        {
            return OperationResult.Error<ApplicationUser>(new Exception(result.Error));
        }

        result = await userStrategy.DoImportAuthClaimAsync();
        if (!result.IsComplete)
        {
            return OperationResult.Error<ApplicationUser>(new Exception(result.Error));
        }

        result = await userStrategy.DoImportExternalHierarchyAsync();
        if (!result.IsComplete)
        {
            return OperationResult.Error<ApplicationUser>(new Exception(result.Error));
        }

        result = await userStrategy.DoImportExternalNameAsync();
        if (!result.IsComplete)
        {
            return OperationResult.Error<ApplicationUser>(new Exception(result.Error));
        }

        result = await userStrategy.DoImportReferencesConnectorAsync();
        if (!result.IsComplete)
        {
            return OperationResult.Error<ApplicationUser>(new Exception(result.Error));
        }

        result = await userStrategy.DoImportActivateUserAsync();

        // The strategy's own result is returned only after all eight steps, including activation,
        // have completed.
        return result.IsComplete
            ? userStrategy.GetResult()
            : OperationResult.Error<ApplicationUser>(new Exception(result.Error));
    }
}
