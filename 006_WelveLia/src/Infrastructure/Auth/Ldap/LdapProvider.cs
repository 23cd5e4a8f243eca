/*
 * Connects the application to LDAP directories that are configured as user connectors, for three
 * jobs: authenticating users, importing users and groups, and checking a connector's settings.
 * Methods that reach the directory build credentials from the connector and open a connection
 * through Connect. They run searches with filters built from the connector's own attribute names,
 * and a using declaration disposes each connection. Group searches produce a flat list in which
 * ParentGroupName links nested groups, and user searches then map each user's membership values to
 * those group names to set the parent group, hierarchy and group list. Lazy authentication
 * searches lazy-load connectors for users not yet known locally and imports a found user together
 * with its groups and audit records.
 */
using System.DirectoryServices.Protocols;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Exceptions.UserConnector;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.DTOs.Core.Identity.UserGroup;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Extensions;
using WelveLia.Infrastructure.Identity;
using WelveLia.SerializationTypes;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Operations;

namespace WelveLia.Infrastructure.Auth.Ldap;

public sealed class LdapProvider : ILdapProvider
{
    /// <summary>
    /// Selects which configured objectClass value IsTypeResultEntry compares against; any other
    /// value makes that check return false.
    /// </summary>
    private enum TypeLdapSearchResultEntry
    {
        Group = 1,
        User = 2
    }

    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<LdapProvider> _logger;
    private readonly IUserConnectorService<LdapUserConnectorDTO> _userConnectorService;
    private readonly IImportGroupAndUsersService _importGroupAndUsersService;
    private readonly ISecurityAuditService _securityAuditService;
    /// <summary>
    /// Source of the LDAP settings: search size limit, matching-rule choice and lazy group
    /// exclusion. Methods read it again on each call instead of keeping a copy in a field.
    /// </summary>
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// Per-call options for GetLdapUsersInGroups. When FindUser is non-empty, only the entry whose
    /// account name matches it (ignoring case) is kept. NeedAllGroups makes each user's groups come
    /// from a membership search instead of only from the groups passed in.
    /// </summary>
    private readonly struct UsersInGroupsSearchOptions
    {
        public string FindUser { get; init; }
        public bool NeedAllGroups { get; init; }


        /// <summary>
        /// All-default value: FindUser is null, so no name filter applies, and NeedAllGroups is
        /// false.
        /// </summary>
        public static UsersInGroupsSearchOptions Default => new();
    }


    /// <summary>
    /// Pair returned by GetLdapUsersByNamesAsync and taken apart by deconstruction in
    /// GetActiveDirectoryUsersByUserNamesAsync.
    /// </summary>
    private readonly record struct UsersAndGroups(
        IEnumerable<ActiveDirectoryUserData> Users,
        IEnumerable<ActiveDirectoryGroupData> Groups);


    /// <summary>
    /// Only stores the injected services; no connection is opened here, because each method that
    /// searches opens and disposes its own.
    /// </summary>
    public LdapProvider(
        UserManager<ApplicationUser> userManager,
        ILogger<LdapProvider> logger,
        IUserConnectorService<LdapUserConnectorDTO> userConnectorService,
        IImportGroupAndUsersService importGroupAndUsersService,
        ISecurityAuditService securityAuditService,
        ISettingsService settingsService)
    {
        _userManager = userManager;
        _logger = logger;
        _userConnectorService = userConnectorService;
        _importGroupAndUsersService = importGroupAndUsersService;
        _securityAuditService = securityAuditService;
        _settingsService = settingsService;
    }


    /// <summary>
    /// Classifies an entry as user or group by its objectClass values, compared ignoring case with
    /// the keyword that the connector maps to Person or Group. Returns false when the entry has no
    /// objectClass attribute or its values cannot be read as strings, so callers skip such entries
    /// instead of failing.
    /// </summary>
    private static bool IsTypeResultEntry(SearchResultEntry entry, LdapUserConnectorDTO setting,
        TypeLdapSearchResultEntry type)
    {
        // Attribute names come back in the server's casing, so the objectClass name is found by
        // lowercase comparison; for example "objectClass" and "OBJECTCLASS" both match.
        var objectClassKeyWord = entry.Attributes.AttributeNames.Cast<string>().FirstOrDefault(x => x.ToLower().Equals("objectclass"));

        if (string.IsNullOrEmpty(objectClassKeyWord))
            return false;

        var typeUserKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.Person);
        var typeGroupKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.Group);

        List<string> objectClasses;

        try
        {
            // Reading the values as strings can throw; that case is treated as "not of this type"
            // rather than as an error.
            objectClasses = entry.Attributes[objectClassKeyWord].GetValues(typeof(string)).Cast<string>().ToList();
        }
        catch (Exception)
        {
            return false;
        }

        return type switch
        {
            TypeLdapSearchResultEntry.Group => objectClasses.Any(x =>
                string.Equals(x, typeGroupKeyword, StringComparison.CurrentCultureIgnoreCase)),
            TypeLdapSearchResultEntry.User => objectClasses.Any(x =>
                string.Equals(x, typeUserKeyword, StringComparison.CurrentCultureIgnoreCase)),
            _ => false
        };
    }


    public Task<bool> IsAnyConnectorEnabledAsync(CancellationToken cToken = default)
    {
        // Delegates to the connector service; no LDAP connection is involved.
        return _userConnectorService.IsAnyConnectorEnabledAsync(cToken);
    }


    public async Task<bool> IsAnyLazyConnectorEnabledAsync(CancellationToken cToken = default)
    {
        // Gives true only when the lookup of active connectors succeeds and at least one of them
        // has UseLazyLoad set. Any other status, such as NotFound, gives false rather than an
        // error.
        var connectorsResult = await _userConnectorService.GetActiveConnectorsAsync(cToken);

        return connectorsResult.Status == StatusOperation.Success &&
               connectorsResult.Result.Any(x => x.UseLazyLoad);
    }


    /// <summary>
    /// Аутентифицирует пользователя в LDAP по подключению, к которому привязан пользователь.
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="password"></param>
    /// <param name="cToken"></param>
    /// <returns>
    /// Возвращает результат операции с LdapAuth. Если произошла ошибка, то возвращается результат
    /// со статусом Error, а в Exception содержится информация об ошибке
    /// </returns>
    public async Task<IOperationResult<LdapAuth>> AuthenticateAsync([NotNull] string userName,
        [NotNull] string password, CancellationToken cToken = default)
    {
        // Starts unauthenticated. It is returned unchanged when the password is empty, so callers
        // then see a success whose Authenticated is false.
        LdapAuth ldapUser = new LdapAuth { Authenticated = false };

        ApplicationUser? user;

        try
        {
            // The local account must already exist. This path handles users already linked to a
            // connector, while LazyAuthenticateAsync covers users found only in a directory.
            user = await _userManager.FindByNameAsync(userName);
        }
        catch (Exception ex)
        {
            _logger.LogError("LDAP Auth attempt failed. Not found user for authenticate. Username: {UserName}",
                userName);
            return OperationResult.Error<LdapAuth>(ex);
        }

        if (user is null)
        {
            _logger.LogError("LDAP Auth attempt failed. Not found user for authenticate. Username: {UserName}",
                userName);
            return OperationResult.NotFound<LdapAuth>();
        }

        // Local account checks run before any LDAP traffic; a non-success status ends the call
        // with Error carrying the exception from that check.
        var canAuthenticate = user.CanAuthenticate();

        if (canAuthenticate.Status != StatusOperation.Success)
        {
            return OperationResult.Error<LdapAuth>(canAuthenticate.Exception);
        }

        var userConnectorResult = await _userConnectorService.GetUserConnectorByUserIdAsync(user.Id, cToken);

        LdapUserConnectorDTO? userConnector = null;

        // Maps each connector lookup status to an outcome. Success uses the connector; Exception
        // and Aborted end the call; NotFound returns NotFound. Warning leaves userConnector null
        // and falls through, and an unknown status throws.
        switch (userConnectorResult.Status)
        {
            case StatusOperation.Success:
                userConnector = userConnectorResult.Result;
                break;
            case StatusOperation.Exception:
                _logger.LogError("LDAP Auth attempt failed. Not found user connector for authenticate. Username: {UserName}",
                    userName);
                return OperationResult.Error<LdapAuth>(userConnectorResult.Exception);
            case StatusOperation.NotFound:
                return OperationResult.NotFound<LdapAuth>();
            case StatusOperation.Warning:
                break;
            case StatusOperation.Aborted:
                return OperationResult.Abort<LdapAuth>();
            default:
                throw new ArgumentOutOfRangeException();
        }

        // Attribute names are per-connector settings, so the same code serves directories whose
        // schemas use different names.
        var sAmAccountName = userConnector.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectSidKeyword = userConnector.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var objectClassKeyword = userConnector.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        var objectClassUserKeyword = userConnector.GetEntryAttribute(EntryAttributeKeyType.Person);

        var claimsHelper = new UserClaimsHelper(_userManager, user);

        // The account name to look up is read from a claim on the local user through
        // UserClaimsHelper.
        var sAmAccountNameClaimValue = await claimsHelper.GetActiveDirectorySAmAccountNameClaim();

        var searchBase = userConnector.SearchBase;

        // The filter is built from the account name before the next step may replace that variable
        // with a DN, so the search always matches by account name. Both inserted values pass
        // through EscapeLdapString first.
        var filter = $"(&({objectClassKeyword}={LdapHelper.EscapeLdapString(objectClassUserKeyword)})" +
                     $"({sAmAccountName}={LdapHelper.EscapeLdapString(sAmAccountNameClaimValue)}))";

        // For directories that are not Active Directory, the credential name becomes the user's
        // distinguished-name claim instead of the account name.
        if (!userConnector.IsActiveDirectory)
        {
            var dnUserClaimValue = await claimsHelper.GetActiveDirectoryDistinguishedNameClaim();

            sAmAccountNameClaimValue = dnUserClaimValue;
        }

        var userNameForLdap = sAmAccountNameClaimValue;

        // An empty password returns success with Authenticated still false before any connection
        // is attempted.
        if (string.IsNullOrEmpty(password))
            return OperationResult.Success(ldapUser);
        // Here the user's own name and password are the connection credentials, unlike the import
        // and check paths, which use the connector's configured account.
        var credentials = userConnector.CreateCredentials(userNameForLdap, password);

        var connectionResult = userConnector.Connect(credentials, _logger);

        // Only the Exception status is treated as a connection failure and returned as Error.
        if (connectionResult.Status == StatusOperation.Exception)
            return OperationResult.Error<LdapAuth>(connectionResult.Exception);

        // The using declaration ties the connection's lifetime to this method, so it is disposed
        // on each return below.
        using var connection = connectionResult.Result;

        try
        {
            var searchResponse = await connection.Search(new SearchOptions
            {
                LdapFilter = filter,
                SearchBase = searchBase
            }, cToken);

            // SetProviderKey reads the response using the connector's SID attribute name; nothing
            // else in this method sets Authenticated.
            ldapUser.SetProviderKey(searchResponse, objectSidKeyword);
        }
        catch (Exception ex)
        {
            // Search failures are logged with the exception and returned as Error rather than
            // thrown.
            _logger.LogError(ex, "LDAP Auth attempt failed. Username: {UserName}", userName);
            return OperationResult.Error<LdapAuth>(ex);
        }


        return OperationResult.Success(ldapUser);
    }


    /// <summary>
    /// Authenticates a user who may not exist locally by trying each active lazy-load connector in
    /// order. The first connector that yields a result returns, and that path also imports the user
    /// through GetLdapAuthLazyUserOrDefault. Throws UserConnectorNotFoundEnabledException when no
    /// lazy connector is active, and ArgumentOutOfRangeException on any other lookup status.
    /// </summary>
    public async Task<IOperationResult<LdapAuth>> LazyAuthenticateAsync(string userName, string password,
        CancellationToken cancelToken = default)
    {
        var connectorsResult = await _userConnectorService.GetActiveConnectorsAsync(cancelToken);

        List<LdapUserConnectorDTO> lazyConnectors;

        switch (connectorsResult.Status)
        {
            case StatusOperation.Success:
                lazyConnectors = connectorsResult.Result.Where(x => x.UseLazyLoad).ToList();
                if (lazyConnectors.Count == 0)
                    throw new UserConnectorNotFoundEnabledException("Not active lazy loading");
                break;
            case StatusOperation.NotFound:
                throw new UserConnectorNotFoundEnabledException("Not active lazy loading");
            default:
                throw new ArgumentOutOfRangeException();
        }

        foreach (var connector in lazyConnectors)
        {
            string userNameForLdap;

            // For Active Directory the account name is used directly as the credential name. Other
            // directories need the DN, which is first looked up with the connector's service
            // account.
            if (connector.IsActiveDirectory)
            {
                userNameForLdap = userName;
            }
            else
            {
                var userDnResult = await GetUserDnByAccountName(connector, userName, cancelToken);

                switch (userDnResult.Status)
                {
                    case StatusOperation.Success:
                        userNameForLdap = userDnResult.Result;
                        break;
                    case StatusOperation.Exception:
                        return OperationResult.Error<LdapAuth>(userDnResult.Exception);
                    // A user missing from one directory is not an error; the loop moves on to the
                    // next connector.
                    case StatusOperation.NotFound:
                        _logger.LogInformation("User {UserName} not found in {ConnectorName} lazy connector",
                            userName, connector.Connector.Name);
                        continue;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // An empty password returns NotFound at once, even if later connectors might know the
            // user. The check comes after the DN lookup, so that lookup still runs.
            if (string.IsNullOrEmpty(password))
                return OperationResult.NotFound<LdapAuth>();
            var credentials = connector.CreateCredentials(userNameForLdap, password);
            var connectionResult = connector.Connect(credentials, _logger);

            // A failed connection returns Error straight away and skips the remaining connectors.
            if (connectionResult.Status == StatusOperation.Exception)
                return OperationResult.Error<LdapAuth>(connectionResult.Exception);

            using var connection = connectionResult.Result;

            try
            {
                var ldapSettings = await _settingsService.GetTypedLdapSettings();

                // When the settings exclude groups, the empty list makes
                // GetStringUserFiltersFromGroups fall back to the connector query alone.
                var groups = ldapSettings.LazyImportExcludeGroups
                    ? new List<ActiveDirectoryGroupData>()
                    : await GetLdapGroupEntries(connection, connector, PagingOptions.Default, cancelToken);

                // A null result means the user was not found through this connector, and the loop
                // continues with the next one.
                var ldapAuth = await GetLdapAuthLazyUserOrDefault(connection, connector, groups.ToList(), userName,
                    PagingOptions.Default, cancelToken);

                if (ldapAuth != null)
                    return OperationResult.Success(ldapAuth);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LDAP Auth attempt failed with. Username: {UserName}", userName);
                return OperationResult.Error<LdapAuth>(ex);
            }
        }

        // Reached only when every lazy connector either lacked the user or gave null.
        return OperationResult.NotFound<LdapAuth>();
    }


    /// <summary>
    /// Kerberos variant: the user is already identified, so no password is involved and each
    /// connector is opened with its own configured account. Connectors are tried in order, and the
    /// loop stops at the first non-null result.
    /// </summary>
    public async Task<IOperationResult<LdapAuth>> LazyAuthenticateKerberosUserAsync(string userName,
        CancellationToken cancelToken = default)
    {
        // Overwritten by each connector's result. If no connector finds the user, the null from
        // the last call remains and the Success result carries it, so callers must check the
        // value.
        LdapAuth? ldapAuth = new LdapAuth { Authenticated = false };

        var connectorsResult = await _userConnectorService.GetActiveConnectorsAsync(cancelToken);

        List<LdapUserConnectorDTO> lazyConnectors;

        switch (connectorsResult.Status)
        {
            case StatusOperation.Success:
                lazyConnectors = connectorsResult.Result.Where(x => x.UseLazyLoad).ToList();
                if (!lazyConnectors.Any())
                    throw new UserConnectorNotFoundEnabledException("Enabled lazy connectors not found");
                break;
            case StatusOperation.NotFound:
                throw new UserConnectorNotFoundEnabledException("Enabled lazy connectors not found");
            default:
                throw new ArgumentOutOfRangeException();
        }

        foreach (var connector in lazyConnectors)
        {
            try
            {
                // Service-account credentials, the same pair that the import searches use.
                var credentials = connector.CreateCredentials(connector.User, connector.Password);
                var connectionResult = connector.Connect(credentials, _logger);

                // Returns Error at the first connector that cannot connect, without trying the
                // rest.
                if (connectionResult.Status == StatusOperation.Exception)
                    return OperationResult.Error<LdapAuth>(connectionResult.Exception);

                using var connection = connectionResult.Result;

                var ldapSettings = await _settingsService.GetTypedLdapSettings();

                var groups = ldapSettings.LazyImportExcludeGroups
                    ? new List<ActiveDirectoryGroupData>()
                    : await GetLdapGroupEntries(connection, connector, PagingOptions.Default, cancelToken);

                ldapAuth = await GetLdapAuthLazyUserOrDefault(connection, connector, groups.ToList(), userName,
                    PagingOptions.Default, cancelToken);

                if (ldapAuth != null)
                    break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LDAP Auth attempt failed with. Username: {UserName}", userName);
                return OperationResult.Error<LdapAuth>(ex);
            }
        }

        return OperationResult.Success(ldapAuth);
    }


    /// <summary>
    /// Turns a found directory entry into local data. It builds user data from the entry,
    /// optionally imports the user's groups, imports the user, then writes audit records. Throws
    /// when no user import result is successful; that exception reaches the catch in
    /// LazyAuthenticateAsync or LazyAuthenticateKerberosUserAsync.
    /// </summary>
    private async Task ImportLazyUserAsync(LdapConnection connection,
        LdapUserConnectorDTO connectSetting,
        SearchResultEntry userEntry,
        bool isAuth,
        CancellationToken cancelToken = default)
    {
        // Stays empty when groups are excluded; group auditing below is skipped under the same
        // setting.
        var importedGroups =
            new Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)>();

        var importAdUser = GetUserDataFromEntry(userEntry, connectSetting);

        var ldapSettings = await _settingsService.GetTypedLdapSettings();

        if (!ldapSettings.LazyImportExcludeGroups)
        {
            var groups = (await GetLdapGroupsByMembership(connection,
                    connectSetting,
                    userEntry,
                    cancelToken))
                .ToList();

            // The user's Groups list is set from the membership results before ImportUsersAsync
            // receives the user.
            importAdUser.Groups = groups.Select(x => x.Name).ToList();

            // Group import runs before user import in this method.
            importedGroups = await _importGroupAndUsersService.ImportGroupsAsync(groups, connectSetting, cancelToken);
        }


        var importedUser =
            await _importGroupAndUsersService.ImportUsersAsync([importAdUser], connectSetting, isAuth, cancelToken);


        // Only one user is sent, so this throws when its result is not Success. An empty result
        // dictionary also satisfies All and throws.
        if (importedUser.All(x => x.Value.Item2.Status != StatusOperation.Success))
            throw new Exception("Failed to import user information when lazy loading from connectors");

        // The audit helper is created for each call around the injected audit service.
        var auditImport = new Services.Core.Identity.ImportLdapGroupAndUsers.Helpers.ImportAuditHelper(
            _securityAuditService);

        if (!ldapSettings.LazyImportExcludeGroups)
            await auditImport.AuditImportGroupResult(importedGroups);
        await auditImport.AuditImportUsersResult(importedUser);
    }


    /// <summary>
    /// Finds the groups a user belongs to, nested ones included, by applying the in-chain matching
    /// rule to the member attribute with the user's DN. The connector query narrows the first
    /// search. If that finds nothing, the search is repeated without the query, and an empty result
    /// after both gives an empty sequence.
    /// </summary>
    private async Task<IEnumerable<ActiveDirectoryGroupData>> GetLdapGroupsByMembership(
        LdapConnection connection,
        LdapUserConnectorDTO connectSetting,
        SearchResultEntry userEntry,
        CancellationToken cancellationToken)
    {
        var nameKeyword = connectSetting.GetEntryAttribute(EntryAttributeKeyType.Name);
        var memberKeyWord = connectSetting.GetEntryAttribute(EntryAttributeKeyType.Member);
        var objectSidKeyword = connectSetting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);

        var distinguishedName = userEntry.DistinguishedName;
        // WrapLdapFilter prepares the connector query so it can be joined with & in the filter
        // below.
        var baseQuery = LdapHelper.WrapLdapFilter(connectSetting.Query);

        //(member:1.2.840.113556.1.4.1941:={USER DN})
        var filterUsersByGroup = $"({memberKeyWord}:1.2.840.113556.1.4.1941:={distinguishedName})";


        // Example: for DN "CN=User1,OU=Staff,DC=ex,DC=local" the filter is
        // (&(member:1.2.840.113556.1.4.1941:=CN=User1,...)(query)), with the member attribute name
        // taken from the settings.
        var response = await connection.Search(new SearchOptions
        {
            SearchBase = connectSetting.SearchBase,
            LdapFilter = $"(&{filterUsersByGroup}{baseQuery})"
        }, cancellationToken);

        if (response.Entries.Count == 0)
        {
            // The second attempt drops the connector query and keeps only the membership
            // condition.
            response = await connection.Search(new SearchOptions
            {
                LdapFilter = filterUsersByGroup,
                SearchBase = connectSetting.SearchBase
            }, cancellationToken);
        }

        if (response.Entries.Count == 0)
            return [];

        // Deferred projection: entries are mapped when the sequence is enumerated, and the callers
        // here call ToList once.
        return response.Entries.Cast<SearchResultEntry>().Select(groupEntry => new ActiveDirectoryGroupData
        {
            DistinguishedName = groupEntry.DistinguishedName,
            Name = groupEntry.Attributes.GetValue<string>(nameKeyword),
            Sid = LdapHelper.GetSidFromAttributeEntry(groupEntry.Attributes.GetValue(objectSidKeyword))
        });
    }


    /// <summary>
    /// Получает данные об активном каталоге из входящего entry результа
    /// </summary>
    /// <param name="userEntry"></param>
    /// <param name="connectSetting"></param>
    /// <returns>Возвращает хдставление данных об активном каталоге пользователя. </returns>
    /// <exception cref="Exception"></exception>
    private ActiveDirectoryUserData GetUserDataFromEntry(SearchResultEntry userEntry,
        LdapUserConnectorDTO connectSetting)
    {
        // Builds user data from one entry and throws when its objectClass values lack the
        // configured Person value. Mail and display name stay null when absent, and Name and
        // SAmAccountName both hold the account name.
        var objectSidKeyword = connectSetting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var mailKeyword = connectSetting.GetEntryAttribute(EntryAttributeKeyType.Mail);
        var nameKeyword = connectSetting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var displayNameKeyword = connectSetting.GetEntryAttribute(EntryAttributeKeyType.DisplayName);

        if (!IsTypeResultEntry(userEntry, connectSetting, TypeLdapSearchResultEntry.User))
            throw new Exception($"Entry type is not {objectSidKeyword} object class");

        var name = userEntry.Attributes.GetValue<string>(nameKeyword);
        string? email = null;
        string? displayName = null;

        // Presence is tested with the lower-cased attribute name before the value is read.
        if (userEntry.Attributes.Contains(mailKeyword.ToLower()))
            email = userEntry.Attributes.GetValue<string>(mailKeyword);

        if (userEntry.Attributes.Contains(displayNameKeyword.ToLower()))
            displayName = userEntry.Attributes.GetValue<string>(displayNameKeyword);

        var sid = userEntry.Attributes.GetUserSid(objectSidKeyword);

        return new ActiveDirectoryUserData
        {
            Name = name,
            DisplayName = displayName,
            Email = email,
            Sid = sid,
            DistinguishedName = userEntry.DistinguishedName,
            SAmAccountName = name
        };
    }


    private async Task<OperationResult<string>> GetUserDnByAccountName(LdapUserConnectorDTO connectSetting,
        string userName,
        CancellationToken cancelToken)
    {
        // Looks up a user's distinguished name by account name using the connector's own account,
        // on a separate connection that is opened and disposed within this method. Returns
        // NotFound when the search finds no entry.
        var connectionResult = connectSetting.Connect(connectSetting.CreateCredentials(
            connectSetting.User,
            connectSetting.Password), _logger);

        if (connectionResult.Status == StatusOperation.Exception)
            return OperationResult.Error<string>(connectionResult.Exception);

        using var connection = connectionResult.Result;

        var searchBase = connectSetting.SearchBase;
        var sAmAccountNameKeyword = connectSetting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectClassKeyword = connectSetting.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        var objectClassUserKeyword = connectSetting.GetEntryAttribute(EntryAttributeKeyType.Person);

        var ldapFilter =
            $"(&({objectClassKeyword}={LdapHelper.EscapeLdapString(objectClassUserKeyword)})({sAmAccountNameKeyword}={LdapHelper.EscapeLdapString(userName)}))";

        var searchResponse = await connection.Search(new SearchOptions
        {
            LdapFilter = ldapFilter,
            SearchBase = searchBase
        }, cancelToken);


        // With several matches, the first entry's DN is used. Returning the string relies on the
        // result type's implicit conversion to a successful result.
        if (searchResponse.Entries.Count > 0)
        {
            var entry = searchResponse.Entries[0];
            return entry.DistinguishedName;
        }

        return OperationResult.NotFound<string>();
    }


    /// <summary>
    /// Получает список групп из Active Directory
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="setting"></param>
    /// <param name="cancelToken"></param>
    /// <returns>Список групп AD</returns>
    private async Task<List<ActiveDirectoryGroupData>> GetLdapGroupEntries(
        LdapConnection connection,
        LdapUserConnectorDTO setting,
        PagingOptions pagingOptions,
        CancellationToken cancelToken)
    {
        // Collects groups into a flat list in which nesting is expressed through ParentGroupName.
        // Each top-level group is added with a null parent, followed by its child groups carrying
        // the parent's name. Each top group triggers a further paged search for its children, so
        // the number of searches grows with the number of groups.
        List<ActiveDirectoryGroupData> groups = [];

        var nameKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.Name);
        var groupMemberKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
        var objectSidKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var objectClassKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        var typeGroupKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.Group);

        var searchBase = setting.SearchBase;
        // A non-empty connector query replaces the default filter. The default matches group
        // entries that have no value in the membership attribute, meaning groups not inside
        // another group.
        var filter = !string.IsNullOrEmpty(setting.Query)
            ? setting.Query
            : $"(&({objectClassKeyword}={LdapHelper.EscapeLdapString(typeGroupKeyword)})(!{groupMemberKeyword}=*))";

        _logger.LogInformation("LDAP group filter: {Filter}", filter);

        var ldapSettings = await _settingsService.GetTypedLdapSettings();

        // Paged search. SearchLimit comes from the settings, and pagingOptions lets callers cap
        // the work, as CheckConnectionAsync does with one page of one entry.
        await foreach (var response in connection.Search(new SearchOptions
                       {
                           SearchBase = searchBase, LdapFilter = filter,
                           SearchLimit = ldapSettings.LdapSearchSizeLimit
                       }, pagingOptions, cancelToken))
        {
            var entries = response.Entries;

            // Entries whose objectClass lacks the configured Group value are dropped, which
            // matters when a custom query also returns other objects.
            var groupEntries = entries.Cast<SearchResultEntry>().Where(x =>
                IsTypeResultEntry(x, setting, TypeLdapSearchResultEntry.Group));

            foreach (var groupEntry in groupEntries)
            {
                var distinguishedName = groupEntry.DistinguishedName;
                var name = groupEntry.Attributes.GetValue<string>(nameKeyword);
                var sid = LdapHelper.GetSidFromAttributeEntry(groupEntry.Attributes.GetValue(objectSidKeyword));

                groups.Add(new ActiveDirectoryGroupData()
                {
                    DistinguishedName = distinguishedName,
                    Name = name,
                    Sid = sid,
                    ParentGroupName = null
                });


                // A new dictionary for each top group maps DN to name. It starts with the top
                // group itself and later receives the child groups from this search.
                var groupNamesDictionary = new Dictionary<string, string>();
                groupNamesDictionary[distinguishedName] = name;

                // When LdapMatchingRuleInChain is true, the filter compares the membership
                // attribute with the group DN directly; otherwise it uses the in-chain matching
                // rule. GetGroupDistinguishedNameByOs decides whether the DN is escaped.
                var childGroupFilter = ldapSettings.LdapMatchingRuleInChain
                    ? $"(&({objectClassKeyword}={LdapHelper.EscapeLdapString(typeGroupKeyword)})({groupMemberKeyword}={GetGroupDistinguishedNameByOs(distinguishedName)}))"
                    : $"(&({objectClassKeyword}={LdapHelper.EscapeLdapString(typeGroupKeyword)})({groupMemberKeyword}:1.2.840.113556.1.4.1941:={GetGroupDistinguishedNameByOs(distinguishedName)}))";

                _logger.LogInformation("LDAP group filter: {Filter}", childGroupFilter);

                await foreach (var childGroupEntryResult in connection.Search(new SearchOptions()
                               {
                                   LdapFilter = childGroupFilter,
                                   SearchBase = searchBase
                               }, pagingOptions, cancelToken))
                {
                    // First pass over each page: records every child's DN and name, so that in the
                    // second pass a child can name another child as its parent. A duplicate DN
                    // keeps the first name and logs a warning.
                    foreach (SearchResultEntry childGroupEntry in childGroupEntryResult.Entries)
                    {
                        if (IsTypeResultEntry(groupEntry, setting,
                                TypeLdapSearchResultEntry
                                    .Group)) //Если это у нас группа, то заполняем словарь, чтобы в дальнейшем построить иерархию групп
                        {
                            name = childGroupEntry.Attributes.GetValue<string>(nameKeyword);
                            if (!groupNamesDictionary
                                    .TryAdd(
                                        childGroupEntry.DistinguishedName,
                                        name))
                            {
                                _logger.LogWarning($"groupNamesDictionary already contain key: {childGroupEntry.DistinguishedName}. " +
                                $"DictValue: {groupNamesDictionary[childGroupEntry.DistinguishedName]}, " +
                                $"NewValue: {name}");
                            }
                        }
                    }


                    // Second pass: each child is added once, under the first membership value
                    // found in the dictionary. Example: a child "Dev" listing an unknown group and
                    // "CN=Staff,..." is added with ParentGroupName "Staff", while a child with no
                    // known parent is not added.
                    foreach (SearchResultEntry childEntry in childGroupEntryResult.Entries)
                    {
                        name = childEntry.Attributes.GetValue<string>(nameKeyword);
                        var memberOf =
                            childEntry.Attributes.GetValues(groupMemberKeyword); //Список групп, в которых состоит группа

                        foreach (var item in memberOf)
                        {
                            // Membership values arrive as UTF-8 bytes and are decoded before the
                            // lookup. The dictionary uses the default ordinal comparer, so the DN
                            // must match the stored key exactly, letter case included.
                            var _dn = Encoding.UTF8.GetString((byte[])item); //Распкодировка
                            if (groupNamesDictionary.TryGetValue(
                                    _dn, //Пытаемся получить значение по ключу
                                    out var parentGroupName))
                            {
                                sid =
                                    LdapHelper.GetSidFromAttributeEntry(
                                        childEntry.Attributes.GetValue(objectSidKeyword));

                                groups.Add(new ActiveDirectoryGroupData()
                                {
                                    Name = name,
                                    DistinguishedName = childEntry.DistinguishedName,
                                    Sid = sid,
                                    ParentGroupName = parentGroupName
                                });

                                break;
                            }
                        }
                    }
                }
            }
        }

        return groups;
    }

    private string GetGroupDistinguishedNameByOs(string groupDistinguishedName)
    {
        // On Windows the DN is returned unchanged; on other platforms it passes through
        // EscapeLdapString before being placed in a filter.
        return OperatingSystem.IsWindows()
            ? groupDistinguishedName
            : LdapHelper.EscapeLdapString(groupDistinguishedName);
    }


    private async Task<IEnumerable<string>> GetStringUserFiltersFromGroups(IEnumerable<ActiveDirectoryGroupData> groups,
        string baseQuery,
        LdapUserConnectorDTO setting)
    {
        // Produces the user search filters. With no groups the result is only the connector query.
        // Otherwise there is one filter per group, matching Person-class entries in that group and
        // excluding entries whose useraccountcontrol has bit 2 set, tested with the bitwise-AND
        // matching rule. Example: two groups give two filters; zero groups give [query].
        var objectClassKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        var objectClassUserKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.Person);
        var memberOfKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
        var ldapSettings = await _settingsService.GetTypedLdapSettings();

        var filtersList = new List<string>();

        var enumeratedGroups = groups.ToList();

        if (enumeratedGroups.Count == 0)
        {
            filtersList.Add(baseQuery);
        }
        else
        {
            // The matching-rule choice follows LdapMatchingRuleInChain in the same way as the
            // child-group filter in GetLdapGroupEntries.
            filtersList.AddRange(enumeratedGroups.Select(group => ldapSettings.LdapMatchingRuleInChain
                ? $"(&({objectClassKeyword}={LdapHelper.EscapeLdapString(objectClassUserKeyword)})({memberOfKeyword}={GetGroupDistinguishedNameByOs(group.DistinguishedName)})(!(useraccountcontrol:1.2.840.113556.1.4.803:=2)))"
                : $"(&({objectClassKeyword}={LdapHelper.EscapeLdapString(objectClassUserKeyword)})({memberOfKeyword}:1.2.840.113556.1.4.1941:={GetGroupDistinguishedNameByOs(group.DistinguishedName)})(!(useraccountcontrol:1.2.840.113556.1.4.803:=2)))"));
        }

        return filtersList;
    }


    private async Task<IEnumerable<ActiveDirectoryUserData>> GetLdapUsersInGroups(LdapConnection connection,
        LdapUserConnectorDTO setting,
        List<ActiveDirectoryGroupData> groups,
        UsersInGroupsSearchOptions searchOptions,
        PagingOptions pagingOptions,
        CancellationToken cancelToken)
    {
        // Runs every filter from GetStringUserFiltersFromGroups and builds user data for each user
        // entry found. A user in several groups is found once per filter and added each time.
        // Group names are resolved against the given groups or, with NeedAllGroups, against that
        // user's own membership search. Groups discovered that way are appended to the caller's
        // list.
        var users = new List<ActiveDirectoryUserData>();

        var allGroups = groups.ToList();

        var accountNameKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectSidKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var groupMemberOfKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
        var mailKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.Mail);
        var displayNameKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.DisplayName);

        var searchBase = setting.SearchBase;

        // DistinctBy keeps ToDictionary from throwing on a DN that appears twice, which
        // GetLdapGroupEntries can produce when one group sits under two top groups.
        var groupNamesDictionary = allGroups
            .DistinctBy(x => x.DistinguishedName)
            .ToDictionary(x => x.DistinguishedName, y => y.Name);

        var filters = await GetStringUserFiltersFromGroups(groups, setting.Query, setting);

        var newGroups = new List<ActiveDirectoryGroupData>();

        var ldapSettings = await _settingsService.GetTypedLdapSettings();

        foreach (var filter in filters)
        {
            await foreach (var response in connection.Search(new SearchOptions
                           {
                               SearchBase = searchBase, LdapFilter = filter,
                               SearchLimit = ldapSettings.LdapSearchSizeLimit
                           }, pagingOptions, cancelToken))
            {
                var entries = response.Entries;

                foreach (SearchResultEntry entry in entries)
                {
                    if (!IsTypeResultEntry(entry, setting, TypeLdapSearchResultEntry.User))
                        continue;

                    var nameUser = entry.Attributes.GetValue<string>(accountNameKeyword);

                    // The FindUser filter is applied here after the search; an empty FindUser
                    // keeps every user.
                    if (!string.IsNullOrEmpty(searchOptions.FindUser) &&
                        !searchOptions.FindUser.Equals(nameUser, StringComparison.OrdinalIgnoreCase))
                        continue;

                    string? email = null;
                    // The display name defaults to the account name when the attribute is missing.
                    string? displayName = nameUser;
                    string? directParentGroup = null;

                    if (entry.Attributes.Contains(mailKeyword.ToLower()))
                        email = entry.Attributes.GetValue<string>(mailKeyword);


                    if (entry.Attributes.Contains(displayNameKeyword.ToLower()))
                        displayName = entry.Attributes.GetValue<string>(displayNameKeyword);

                    var sidUser = entry.Attributes.GetUserSid(objectSidKeyword);

                    directParentGroup = null;

                    List<string> groupsString = [];

                    if (entry.Attributes.Contains(groupMemberOfKeyword))
                    {
                        // With NeedAllGroups, allGroups and the dictionary are replaced for this
                        // user, so the user's hierarchy is built from its own membership search.
                        if (searchOptions.NeedAllGroups)
                        {
                            allGroups = (await GetLdapGroupsByMembership(
                                    connection,
                                    setting,
                                    entry,
                                    cancelToken
                                ))
                                .ToList();

                            newGroups.AddRange(allGroups);

                            groupNamesDictionary = allGroups
                                .DistinctBy(x => x.DistinguishedName)
                                .ToDictionary(x => x.DistinguishedName, y => y.Name);
                        }

                        var groupsDn = entry.Attributes.GetValues(groupMemberOfKeyword);

                        // The first membership value found in the dictionary becomes
                        // ParentGroupName, and all matches go into Groups. Example: values [X,
                        // Staff, Dev] with only Staff and Dev known give parent "Staff" and Groups
                        // ["Staff", "Dev"].
                        foreach (byte[] groupDn in groupsDn)
                        {
                            var groupDnString = Encoding.UTF8.GetString(groupDn);

                            if (groupNamesDictionary.TryGetValue(groupDnString, out string groupDisplayName))
                            {
                                groupsString.Add(groupDisplayName);

                                if (directParentGroup == null)
                                {
                                    directParentGroup = groupDisplayName;
                                }
                            }
                        }
                    }


                    users.Add(new ActiveDirectoryUserData()
                    {
                        Name = nameUser,
                        DisplayName = displayName,
                        Email = email,
                        Sid = sidUser,
                        ParentGroupName = directParentGroup,
                        GroupHierarchy =
                            LdapHelper.GetGroupHierarchyForUserToString(directParentGroup, allGroups), // Поиск иерархии
                        DistinguishedName = entry.DistinguishedName,
                        SAmAccountName = nameUser,
                        Groups = groupsString
                    });
                }
            }
        }

        // Adds newly discovered groups whose DN is not yet present, one per DN. This changes the
        // list passed in, which GetActiveDirectoryUsersAsync then stores as the imported groups.
        groups.AddRange(newGroups
            .Where(x => groups.All(y => y.DistinguishedName != x.DistinguishedName))
            .DistinctBy(x => x.DistinguishedName)
            .ToList());


        return users;
    }


    private async Task<ActiveDirectoryImportData> FindUserInLdapGroups(LdapConnection connection,
        LdapUserConnectorDTO setting,
        IEnumerable<ActiveDirectoryGroupData> groups,
        string findUserName,
        CancellationToken cancelToken)
    {
        // Searches each known group for one named user and collects that user's data and group
        // hierarchy. The user is added once for every group filter that matches. Hierarchy groups
        // are gathered across all matches and then deduplicated.
        var result = new ActiveDirectoryImportData
        {
            ActiveDirectoryImportedGroups = new List<ActiveDirectoryGroupData>(),
            ActiveDirectoryImportedUsers = new List<ActiveDirectoryUserData>()
        };

        var allGroups = groups.ToList();

        var searchBase = setting.SearchBase;

        //Создаем словарь с Distinguished Names и Name групп
        //Словарь нам понадобится, чтобы построить иерархию групп для каждого пользователя, состоящего в AD
        var groupNamesDictionary = allGroups.DistinctBy(x => x.DistinguishedName)
            .ToDictionary(x => x.DistinguishedName, y => y.Name);


        //Осуществляем поиск пользователей в группах AD
        var sAmAccountNameKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectSidKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var memberOfKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
        var mailKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.Mail);

        var objectClassKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        var objectClassUserKeyWord = setting.GetEntryAttribute(EntryAttributeKeyType.Person);

        var ldapSettings = await _settingsService.GetTypedLdapSettings();

        foreach (var group in groupNamesDictionary)
        {
            //Фильтр для поиска
            var ldapFilter = ldapSettings.LdapMatchingRuleInChain
                ? $"(&({objectClassKeyword}={LdapHelper.EscapeLdapString(objectClassUserKeyWord)})({sAmAccountNameKeyword}={LdapHelper.EscapeLdapString(findUserName)})({memberOfKeyword}={LdapHelper.EscapeLdapString(group.Key)})(!(useraccountcontrol:1.2.840.113556.1.4.803:=2)))"
                : $"(&({objectClassKeyword}={LdapHelper.EscapeLdapString(objectClassUserKeyWord)})({sAmAccountNameKeyword}={LdapHelper.EscapeLdapString(findUserName)})({memberOfKeyword}:1.2.840.113556.1.4.1941:={LdapHelper.EscapeLdapString(group.Key)})(!(useraccountcontrol:1.2.840.113556.1.4.803:=2)))";

            await foreach (var response in connection.Search(new SearchOptions()
                           {
                               SearchBase = searchBase, LdapFilter = ldapFilter,
                               SearchLimit = ldapSettings.LdapSearchSizeLimit
                           }, PagingOptions.Default, cancelToken))
            {
                var entries = response.Entries;

                foreach (SearchResultEntry entry in entries)
                {
                    var nameUser = entry.Attributes.GetValue<string>(sAmAccountNameKeyword);

                    string? email = null;

                    if (entry.Attributes.Contains(mailKeyword.ToLower()))
                        email = entry.Attributes.GetValue<string>(mailKeyword);
                    
                    var sidUser = entry.Attributes.GetUserSid(objectSidKeyword);

                    var groupsDn = entry.Attributes.GetValues(memberOfKeyword);

                    string? parentGroupName = null;

                    // Only the first known membership value is kept; its hierarchy is the one
                    // recorded for this user.
                    foreach (byte[] groupDn in groupsDn)
                    {
                        var groupDnString = Encoding.UTF8.GetString(groupDn);

                        if (groupNamesDictionary.TryGetValue(groupDnString, out var groupName))
                        {
                            parentGroupName = groupName;
                            break;
                        }
                    }


                    result.ActiveDirectoryImportedUsers.Add(new ActiveDirectoryUserData
                    {
                        Name = nameUser,
                        Email = email,
                        Sid = sidUser,
                        ParentGroupName = parentGroupName,
                        GroupHierarchy = LdapHelper.GetGroupHierarchyForUserToString(parentGroupName, allGroups),
                        DistinguishedName = entry.DistinguishedName
                    });

                    result.ActiveDirectoryImportedGroups.AddRange(
                        LdapHelper.GetGroupHierarchyForUserToList(parentGroupName, allGroups));
                }
            }
        }

        // Distinct relies on the equality defined by the group data type.
        result.ActiveDirectoryImportedGroups = result.ActiveDirectoryImportedGroups.Distinct().ToList();

        return result;
    }


    /// <summary>
    /// Проверяет подключение к LDAP серверу/серверам. В случае ошибки подключения возвращает объект с Status == Error и исключением Exception
    /// </summary>
    /// <param name="setting">Требуется корректно заполнить все поля</param>
    /// <param name="cancelToken"></param>
    /// <returns>Задание</returns>
    public async Task<IOperationResult> CheckConnectionAsync(
        LdapUserConnectorDTO setting,
        CancellationToken cancelToken = default)
    {
        // Verifies a connector by connecting with its configured account and running a minimal
        // search. The results are discarded, so success means only that connect and search
        // completed. Search exceptions are not caught here and reach the caller.
        var credentialLevel =
            setting.CreateCredentials(setting.User, setting.Password);

        var connectionResult = setting.Connect(credentialLevel, _logger);

        if (connectionResult.Status == StatusOperation.Exception)
            return OperationResult.Error(connectionResult.Exception);

        using (var connection = connectionResult.Result)
        {
            // Lazy connectors test only the connector query, limited to one entry. Others run the
            // same group and user searches as a full import, capped at one page of one entry.
            if (setting.UseLazyLoad)
            {
                var response = await connection.Search(
                        new SearchOptions()
                        {
                            LdapFilter = setting.Query,
                            SearchBase = setting.SearchBase,
                            SearchLimit = 1
                        }, new PagingOptions()
                        {
                            PageSize = 1,
                            PageCount = 1,
                        },
                        cancelToken)
                    .FirstOrDefaultAsync(cancelToken);
            }
            else
            {
                var groups = await GetLdapGroupEntries(connection, setting,
                    new PagingOptions()
                    {
                        PageSize = 1,
                        PageCount = 1,
                    },
                    cancelToken);
                var users = await GetLdapUsersInGroups(connection,
                    setting,
                    groups.ToList(),
                    UsersInGroupsSearchOptions.Default,
                    new PagingOptions()
                    {
                        PageSize = 1,
                        PageCount = 1,
                    }, cancelToken);
            }


            // Reached without inspecting any returned entries.
            return OperationResult.Success();
        }
    }


    /// <summary>
    /// Получает пользователей и группы из всех переданных подключений LDAP.
    /// </summary>
    /// <param name="ldapConnectors">Список подключение к LDAP </param>
    /// <param name="cancellationToken"></param>
    /// <returns>Возвращает данные импорта пользователей и групп по каждому подключению.</returns>
    public async Task<OperationResult<CollectionActiveDirectoryImportData>> GetActiveDirectoryUsersAsync(
        IEnumerable<LdapUserConnectorDTO> ldapConnectors, CancellationToken cancellationToken)
    {
        // Imports from each connector in order, using the connector's own account. The first
        // connection failure returns Error and drops results already gathered; search exceptions
        // propagate.
        CollectionActiveDirectoryImportData result = new();
        foreach (var ldapConnector in ldapConnectors)
        {
            var credentialLevel = ldapConnector.CreateCredentials(ldapConnector.User, ldapConnector.Password);
            var connectionResult = ldapConnector.Connect(credentialLevel, _logger);
            if (connectionResult.Status == StatusOperation.Exception)
            {
                return OperationResult.Error<CollectionActiveDirectoryImportData>(connectionResult.Exception);
            }

            using (var connection = connectionResult.Result)
            {
                var groups = await GetLdapGroupEntries(connection, ldapConnector, PagingOptions.Default,
                    cancellationToken);
                var groupsList = groups.ToList();
                // NeedAllGroups comes from IsEmpty on the found groups. When the group search
                // found nothing, users come from the connector query alone, and each user's groups
                // are fetched by membership.
                var users = await GetLdapUsersInGroups(connection, ldapConnector, groupsList,
                    new UsersInGroupsSearchOptions
                    {
                        NeedAllGroups = groupsList.IsEmpty()
                    },
                    PagingOptions.Default,
                    cancellationToken);
                //Добавляем данные об успешном LdapConnection, которые в будущем пойдут в лог импорта

                result.ImportData.Add(new ActiveDirectoryImportData()
                {
                    ActiveDirectoryImportedGroups = groupsList,
                    ActiveDirectoryImportedUsers = users.ToList()
                });

                // Connectors and ImportData are added together, so the same index pairs a
                // connector with its data.
                result.Connectors.Add(ldapConnector);
            }
        }

        return OperationResult.Success(result);
    }


    public async Task<IOperationResult<CollectionActiveDirectoryImportData>>
        GetActiveDirectoryUsersByUserNamesAsync(
            LdapUserConnectorDTO settings,
            IEnumerable<string> userNames,
            CancellationToken cToken = default)
    {
        // Imports only the named users from one connector, using its configured account; a name
        // with no matching entry is skipped without error.
        CollectionActiveDirectoryImportData result = new();

        var credentialLevel = settings.CreateCredentials(settings.User, settings.Password);
        var connectionResult = settings.Connect(credentialLevel, _logger);

        if (connectionResult.Status == StatusOperation.Exception)
            return OperationResult.Error<CollectionActiveDirectoryImportData>(connectionResult.Exception);


        using (var connection = connectionResult.Result)
        {
            var (users, groups) = await GetLdapUsersByNamesAsync(connection, settings, userNames, cToken);


            result.ImportData.Add(new ActiveDirectoryImportData()
            {
                ActiveDirectoryImportedGroups = groups.ToList(),
                ActiveDirectoryImportedUsers = users.ToList()
            });

            result.Connectors.Add(settings);
        }


        return OperationResult.Success(result);
    }

    private async Task<UsersAndGroups> GetLdapUsersByNamesAsync(
        LdapConnection connection,
        LdapUserConnectorDTO setting,
        IEnumerable<string> userNames,
        CancellationToken cancelToken)
    {
        // For each name, searches by account name and Person class, excluding entries whose
        // useraccountcontrol has bit 2 set. If the first entry is a user, its groups are loaded by
        // membership and user data is built through a second search with the same filter. Groups
        // from all users are merged and deduplicated by DN.
        var users = new List<ActiveDirectoryUserData>();
        var allgroups = new List<ActiveDirectoryGroupData>();

        var sAmAccountName = setting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectClassKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectClass);
        var objectClassUserKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.Person);

        foreach (var userName in userNames)
        {
            var filter =
                $"(&({objectClassKeyword}={LdapHelper.EscapeLdapString(objectClassUserKeyword)})({sAmAccountName}={LdapHelper.EscapeLdapString(userName)})(!(useraccountcontrol:1.2.840.113556.1.4.803:=2)))";
            var responses = await connection.Search(new SearchOptions
            {
                LdapFilter = filter,
                SearchBase = setting.SearchBase,
            }, cancelToken);

            // Only the first entry is type-checked; a name whose search returns nothing is
            // skipped.
            if (responses.Entries != null &&
                responses.Entries.Count > 0 &&
                IsTypeResultEntry(responses.Entries[0], setting, TypeLdapSearchResultEntry.User))
            {
                var groups = (await GetLdapGroupsByMembership(connection, setting, responses.Entries[0],
                    cancelToken)).ToList();


                // Runs the same filter again inside GetActiveDirectoryUserData, so each found name
                // costs two searches plus the membership search.
                var userGroups = await GetActiveDirectoryUserData(connection, setting, filter,
                    groups, userName,
                    cancelToken);

                users.AddRange(userGroups);

                allgroups.AddRange(groups);
            }
        }

        return new UsersAndGroups(users, allgroups.DistinctBy(x => x.DistinguishedName));
    }


    /// <summary>
    /// Ищет пользователя в LDAP и при успешной аутентификации импортирует его
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="setting"></param>
    /// <param name="groups">Список групп Active Directory</param>
    /// <param name="userName">Имя пользователя для поиска</param>
    /// <param name="pagingOptions"></param>
    /// <param name="cancelToken"></param>
    /// <returns>Данные аутентификации LdapAuth или null, если пользователь не найден</returns>
    private async Task<LdapAuth?> GetLdapAuthLazyUserOrDefault(
        LdapConnection connection,
        LdapUserConnectorDTO setting,
        IEnumerable<ActiveDirectoryGroupData> groups,
        string userName,
        PagingOptions pagingOptions,
        CancellationToken cancelToken)
    {
        // Adds the account name to each group filter and stops at the first response whose first
        // entry is a user. That response sets the provider key through the SID attribute, and the
        // user is imported only when Authenticated is then true. Returns null when no filter finds
        // the user.
        var enumeratedGroups = groups.ToList();

        var accountNameKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectSidKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);

        var searchBase = setting.SearchBase;


        var filters = await GetStringUserFiltersFromGroups(enumeratedGroups, setting.Query, setting);

        var ldapSettings = await _settingsService.GetTypedLdapSettings();

        foreach (var filter in filters)
        {
            // Example: filter F and user "jdoe" give (&F(accountName=jdoe)), with the attribute
            // name taken from the settings and the user name escaped.
            var ldapFilter = $"(&{filter}({accountNameKeyword}={LdapHelper.EscapeLdapString(userName)}))";

            await foreach (var response in connection.Search(
                               new SearchOptions
                               {
                                   SearchBase = searchBase, LdapFilter = ldapFilter,
                                   SearchLimit = ldapSettings.LdapSearchSizeLimit
                               }, pagingOptions, cancelToken))
            {
                if (response.Entries.Count <= 0 || !IsTypeResultEntry(
                        response.Entries[0], setting, TypeLdapSearchResultEntry.User))
                {
                    continue;
                }

                _logger.LogInformation("LDAP filter : {Filter}", ldapFilter);

                var ldapAuth = new LdapAuth { Authenticated = false };

                ldapAuth.SetProviderKey(response, objectSidKeyword);

                // An import failure throws, and the calling lazy authentication method's catch
                // turns it into Error.
                if (ldapAuth.Authenticated)
                    await ImportLazyUserAsync(connection, setting, response.Entries[0], true, cancelToken);

                return ldapAuth;
            }
        }


        // null lets the calling loop move on to the next connector.
        return null;
    }


    private async Task<List<ActiveDirectoryUserData>> GetActiveDirectoryUserData(LdapConnection connection,
        LdapUserConnectorDTO setting,
        string? filter,
        IEnumerable<ActiveDirectoryGroupData> groups,
        string userName,
        CancellationToken cancelToken)
    {
        // Builds user data from the entries matched by the given filter, keeping only users whose
        // account name equals userName ignoring case; entries with no account name are kept too.
        // Group names come from the passed groups, and the first match becomes the parent group.
        var allGroups = groups.ToList();

        var sAmAccountNameKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.AccountName);
        var objectSidKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.ObjectSID);
        var memberOfKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.GroupMembership);
        var mailKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.Mail);
        var displayNameKeyword = setting.GetEntryAttribute(EntryAttributeKeyType.DisplayName);


        var searchBase = setting.SearchBase;

        var groupNamesDictionary = allGroups.DistinctBy(x => x.DistinguishedName)
            .ToDictionary(x => x.DistinguishedName, y => y.Name);

        var searchResponse = await connection.Search(new SearchOptions()
        {
            LdapFilter = filter,
            SearchBase = searchBase
        }, cancelToken);

        var usersResult = new List<ActiveDirectoryUserData>();


        foreach (SearchResultEntry entry in searchResponse.Entries)
        {
            if (!IsTypeResultEntry(entry, setting, TypeLdapSearchResultEntry.User))
                continue;

            var nameUser = entry.Attributes.GetValue<string>(sAmAccountNameKeyword);

            // The comparison applies only when the entry has an account name; an empty or missing
            // one passes through.
            if (!string.IsNullOrEmpty(nameUser))
            {
                if (!nameUser.Equals(userName, StringComparison.OrdinalIgnoreCase))
                    continue;
            }


            string? email = null;
            string? displayName = userName;
            string? directParentGroup = null;


            if (entry.Attributes.Contains(mailKeyword.ToLower()))
                email = entry.Attributes.GetValue<string>(mailKeyword);


            var sidUser = entry.Attributes.GetUserSid(objectSidKeyword);
            

            directParentGroup = null;
            List<string> groupsString = [];


            if (entry.Attributes.Contains(displayNameKeyword.ToLower()))
                displayName = entry.Attributes.GetValue<string>(displayNameKeyword);

            if (entry.Attributes.Contains(memberOfKeyword))
            {
                var groupsDn = entry.Attributes.GetValues(memberOfKeyword);

                foreach (byte[] groupDN in groupsDn)
                {
                    var groupDNString = Encoding.UTF8.GetString(groupDN);

                    if (groupNamesDictionary.TryGetValue(groupDNString, out string groupDisplayName))
                    {
                        // ??= keeps the first matched group as parent, while every match is still
                        // added to the list.
                        directParentGroup ??= groupDisplayName;
                        groupsString.Add(groupDisplayName);
                    }
                }
            }


            // Name and SAmAccountName take the requested userName rather than the entry's value,
            // so letter case follows the caller's input.
            usersResult.Add(new ActiveDirectoryUserData()
            {
                Name = userName,
                DisplayName = displayName,
                Email = email,
                Sid = sidUser,
                ParentGroupName = directParentGroup,
                GroupHierarchy =
                    LdapHelper.GetGroupHierarchyForUserToString(directParentGroup, allGroups), // Поиск иерархии
                DistinguishedName = entry.DistinguishedName,
                SAmAccountName = userName,
                Groups = groupsString
            });
        }

        return usersResult;
    }
}
