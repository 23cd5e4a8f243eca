/*
 * Authenticates users for login and token refresh, and manages their sessions. Login either
 * validates a Kerberos Negotiate header or checks credentials, first against the local Identity
 * password and then against LDAP connectors or Active Directory. The user it finds then passes
 * lock and inactivity checks before IssueTokensAsync allocates a license, creates tokens, resets
 * the failure counter and writes security audit entries. Failed credential checks feed a counter
 * driven by the stored failed-access settings, which can lock or deactivate the account. Refresh
 * swaps a refresh token for a new pair, and Logout blocks the user's open tokens and closes the
 * session record inside one transaction scope.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Authentication;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Exceptions.Concrete;
using WelveLia.Application.Exceptions.UserConnector;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.DTOs.Core.Identity.OpenId;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.InputModels;
using WelveLia.Infrastructure.Auth;
using WelveLia.Infrastructure.Auth.AD;
using WelveLia.Infrastructure.Auth.Kerberos;
using WelveLia.Infrastructure.Auth.Ldap;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models;
using WelveLia.Models.Audit;
using WelveLia.Models.Enums;
using WelveLia.SerializationTypes;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Shared.Operations;

namespace WelveLia.Services.Core.Audit;

/// <summary>
/// Every public login path ends in IssueTokensAsync, and each one runs EnsureUserNotLocked first,
/// so a locked or inactive user never receives tokens.
/// </summary>
public class AuthService : IAuthService
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILdapProvider _ldapProvider;
    private readonly IOpenIdProvider _openIdProvider;
    private readonly ActiveDirectoryProvider _activeDirectoryProvider;
    /// <summary>
    /// Used for writes to user rows: the failure counter, lockout and inactive flags, and the last
    /// login date set in Refresh.
    /// </summary>
    private readonly PSDatabaseContext _identityDb;
    /// <summary>
    /// Used for reading settings and for Logout's user and token queries, separately from
    /// _identityDb.
    /// </summary>
    private readonly PSDatabaseContext _db;
    private readonly IAuditService _auditService;
    private readonly ISecurityAuditService _securityAuditService;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<AuthService> _logger;
    private readonly KerberosAuthTicketValidator _ticketValidator;
    private readonly IUsersService _usersService;
    private readonly ILicensesService _licensesService;
    private readonly IJwtSecurityTokenService _jwtSecurityTokenService;
    private readonly IUserTokenService _userTokenService;
    private readonly IDateTimeProvider _timeProvider;
    private readonly IWebHostEnvironment _environment;

    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;


    /// <summary>
    /// The four constants are keys into the Setting dictionary of the stored failed-access
    /// settings, read in GetAuthenticatedUserByCredentials.
    /// </summary>
    private const string FAILED_ACCESS_COUNT = "FailedAccessCount";
    private const string BLOCKED_ON_SETTINGS = "BlockedOnSettings";
    private const string FAILED_ACCESS_ACTION = "FailedAccessAction";
    private const string ENABLED = "Enabled";

    public AuthService(
        UserManager<ApplicationUser> userManager,
        ILdapProvider ldapProvider,
        IOpenIdProvider openIdProvider,
        ActiveDirectoryProvider activeDirectoryProvider,
        PSDatabaseContext identityDb,
        PSDatabaseContext db,
        IAuditService auditService,
        ISecurityAuditService securityAuditService,
        ISettingsService settingsService,
        ILogger<AuthService> logger,
        KerberosAuthTicketValidator ticketValidator,
        IUsersService usersService,
        ILicensesService licensesService,
        IJwtSecurityTokenService jwtSecurityTokenService,
        IUserTokenService userTokenService,
        IDateTimeProvider timeProvider,
        IWebHostEnvironment environment,
        IStringLocalizer<SharedResource> sharedLocalizer)
    {
        _userManager = userManager;
        _ldapProvider = ldapProvider;
        _openIdProvider = openIdProvider;
        _activeDirectoryProvider = activeDirectoryProvider;
        _identityDb = identityDb;
        _db = db;
        _auditService = auditService;
        _securityAuditService = securityAuditService;
        _settingsService = settingsService;
        _logger = logger;
        _ticketValidator = ticketValidator;
        _usersService = usersService;
        _licensesService = licensesService;
        _jwtSecurityTokenService = jwtSecurityTokenService;
        _userTokenService = userTokenService;
        _timeProvider = timeProvider;
        _environment = environment;
        _sharedLocalizer = sharedLocalizer;
    }

    public Task<IOperationResult> CheckLdapConnection(LdapUserConnectorDTO setting,
        CancellationToken cToken = new CancellationToken())
    {
        return _ldapProvider.CheckConnectionAsync(setting, cToken);
    }

    /// <summary>
    /// Returns an identity with IsAuth false instead of throwing when no credential source accepts
    /// the user, so IdentifyByCredentials can audit the failure. The method throws only for a
    /// current lock, an unconfirmed email, LDAP errors other than invalid credentials, or
    /// cancellation.
    /// </summary>
    public async Task<SelbeDexUserIdentity> GetAuthenticatedUserByCredentials(string username, string password)
    {
        var identity =
            new SelbeDexUserIdentity { IsAuth = false, AuthenticationType = AuthenticationType.LocalCredentials };
        
        // The login name is matched as a user name first and then as an email, so either one works
        // in the username field.
        var user = await this._userManager.FindByNameAsync(username) ?? await this._userManager.FindByEmailAsync(username);
    
        if (user is not null && 
            user.LockoutEnd > this._timeProvider.UtcNow)
        {
            // Only a lockout that has not yet ended leads here, and EnsureUserNotLocked then
            // throws before any password is checked.
            await EnsureUserNotLocked(user);
        }
        
        if (user is not null)
        {
            var isLocalPasswordValid = await this._userManager.CheckPasswordAsync(user, password);
            var isEmailConfirmed = await this._userManager.IsEmailConfirmedAsync(user);
            
            // This check runs whether or not the password matched, so an unconfirmed account is
            // refused with this message even when the password is wrong.
            if (!isEmailConfirmed)
            {
                throw new InvalidOperationException(this._sharedLocalizer["NotConfirmedEmail"]);
            }
            
            if (isLocalPasswordValid)
            {
                identity.User = user;
                identity.IsAuth = true;
                return identity;
            }
        }
    
        // Default value: Authenticated stays false unless a provider below replaces it.
        var isLdapAuth = new LdapAuth();
        // When any LDAP connector is enabled, the connectors are used; otherwise the single Active
        // Directory provider in the else branch is tried.
        var isAdEnabled = await this._ldapProvider.IsAnyConnectorEnabledAsync(CancellationToken.None);
    
        if (isAdEnabled)
        {
            var authResult = await this._ldapProvider.AuthenticateAsync(username, password);
    
            switch (authResult.Status)
            {
                case StatusOperation.Success:
                    isLdapAuth = authResult.Result;
                    break;
    
                case StatusOperation.Exception:
                    // LDAP result code 49 means invalid credentials, so it counts as an ordinary
                    // failed login rather than an error; any other LDAP exception propagates to
                    // the caller.
                    if (authResult.Exception is LdapException { ErrorCode: 49 })
                    {
                        isLdapAuth = new LdapAuth { Authenticated = false };
                        break;
                    }
    
                    throw authResult.Exception!;
                // NotFound from the normal lookup falls back to LazyAuthenticateAsync, whose
                // results are mapped the same way as the outer switch.
                case StatusOperation.NotFound:
                {
                    var lazyAuthResult =
                        await _ldapProvider.LazyAuthenticateAsync(username, password, CancellationToken.None);
    
                    switch (lazyAuthResult.Status)
                    {
                        case StatusOperation.Success:
                            isLdapAuth = lazyAuthResult.Result;
                            break;
    
                        case StatusOperation.Exception:
                            if (lazyAuthResult.Exception is LdapException { ErrorCode: 49 })
                            {
                                isLdapAuth = new LdapAuth { Authenticated = false };
                                break;
                            }
    
                            throw lazyAuthResult.Exception!;
                        case StatusOperation.NotFound:
                        case StatusOperation.AccessDenied:
                            isLdapAuth = new LdapAuth { Authenticated = false };
                            break;
                        case StatusOperation.Aborted:
                            throw new OperationCanceledException();
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
    
                    break;
                }
                case StatusOperation.AccessDenied:
                    isLdapAuth = new LdapAuth { Authenticated = false };
                    break;
                case StatusOperation.Aborted:
                    throw new OperationCanceledException();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        else
        {
            isLdapAuth = _activeDirectoryProvider.Authenticate(username, password);
        }
    
        if (isLdapAuth.Authenticated)
        {
            // A successful directory login still needs a local account linked through an external
            // login named "Active Directory" with the directory's ProviderKey. If no account is
            // linked, user becomes null here.
            user = await _userManager.FindByLoginAsync("Active Directory", isLdapAuth.ProviderKey);
    
            if (user is not null)
            {
                identity.User = user;
                identity.IsAuth = true;
                identity.AuthenticationType = AuthenticationType.ActiveDirectoryCredentials;
                return identity;
            }
        }
    
        // Counting happens only for a user who was found and is not currently locked. A lockout
        // that has already expired, or none at all, lets counting continue.
        if (user is not null && 
            (user.LockoutEnd is null || user.LockoutEnd < _timeProvider.UtcNow))
        {
            var setting = await _db.Settings.FirstOrDefaultAsync(x => x.Key == (int)Domain.Core.Settings.Enums.SettingsKey.failedaccess);
            // If no failedaccess row exists, an empty string is deserialized, which makes
            // JsonSerializer throw.
            var failedSettings = JsonSerializer.Deserialize<Settings>(setting?.Value ?? string.Empty)!;
    
            // An unparsable Enabled value leaves authEnabled false, which turns counting off.
            bool.TryParse(failedSettings.Setting[ENABLED].Value, out var authEnabled);
            if (authEnabled)
            {
                // The incremented counter is saved before it is compared, so each failed attempt
                // is stored even when no block follows.
                user.AccessFailedCount++;
                await _identityDb.SaveChangesAsync();
    
                // An unparsable limit yields 0, so the first counted failure already meets it.
                // With a limit of 3, the third failure triggers the block.
                int.TryParse(failedSettings.Setting[FAILED_ACCESS_COUNT].Value, out var failedCount);
                if (user.AccessFailedCount >= failedCount)
                {
                    var setValue = failedSettings.Setting[BLOCKED_ON_SETTINGS].Value;
                    int.TryParse(setValue, out var minutes);
                    var setAction = failedSettings.Setting[FAILED_ACCESS_ACTION];
                    // The action is the first option whose IsSelected is exactly the string
                    // "true". When none is selected, the counter keeps growing past the limit
                    // without any block.
                    var options = setAction.Options.FirstOrDefault(x => x.IsSelected == "true");
    
                    if (options != null)
                    {
                        await BlockUserTask(user, options, minutes);
                        // The counter is reset after blocking, so counting starts again from zero
                        // once the block ends. This reset writes to the database directly and
                        // leaves user.AccessFailedCount unchanged in memory.
                        await ResetAccessFailedCounter(user, CancellationToken.None);
                    }
                }
            }
        }
        
        return identity;
    }

    /// <summary>
    /// Records a failed login in the security audit log under the System subject. loginInfo carries
    /// the attempted login name as the resource id.
    /// </summary>
    private async Task AddAuditLoginFailureRecord(string loginInfo)
    {
        await _securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
        {
            Action = SecurityLoggableAction.Login,
            ActionResult = AuditOperationResult.Failed,
            Subject = AuditSubject.System,
            Resource = "User",
            ResourceId = loginInfo,
            Message = "Invalid credentials"
        });
    }

    /// <summary>
    /// Throws when the lockout end lies in the future, and also when the account is marked
    /// inactive. For an inactive user it writes a failed-login security record before throwing.
    /// </summary>
    private async Task EnsureUserNotLocked(ApplicationUser user)
    {
        if (user.LockoutEnd is not null && 
            user.LockoutEnd > _timeProvider.UtcNow)
        {
            var unableToAuthStr = _sharedLocalizer["User blocked on {0} min."];
            // The remaining time is shown rounded up. For example, 4 min 30 s left gives Minutes
            // 4, so the message shows 5.
            throw new BusinessValidationException(string.Format(unableToAuthStr, (user.LockoutEnd.Value.Subtract(_timeProvider.UtcNow).Minutes + 1)));
        }
        
        if (user.Inactive)
        {
            await _securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
            {
                Action = SecurityLoggableAction.Login,
                ActionResult = AuditOperationResult.Failed,
                Resource = "User",
                ResourceId = user.Id,
                Payload = new { user.UserName },
                Message = "User is marked as inactive"
            });

            throw new AccessValidationException(_sharedLocalizer["UserMarkAsInactive"]);

        }
    }
    
    /// <summary>
    /// When no connector is enabled, this returns NotFound without using the connectors passed in.
    /// </summary>
    public async Task<IOperationResult<CollectionActiveDirectoryImportData>?> GetADUsersByConnectorsAsync(
        IEnumerable<LdapUserConnectorDTO> connectors, CancellationToken cToken = default)
    {
        var isAdEnabled = await _ldapProvider.IsAnyConnectorEnabledAsync(cToken);
        
        return isAdEnabled
            ? await _ldapProvider.GetActiveDirectoryUsersAsync(connectors, cToken)
            : OperationResult.NotFound<CollectionActiveDirectoryImportData>();
    }

    /// <summary>
    /// A failed check is wrapped in UserConnectorConnectionFailedException, which carries the
    /// provider's message.
    /// </summary>
    public async Task<IOperationResult> CheckOpenIdConnection(OpenIdUserConnectorDTO openIdUserConnectorDTO)
    {
        var result = await _openIdProvider.CheckConnection(openIdUserConnectorDTO.Url);
        return result.IsSuccess
            ? OperationResult.Success()
            : OperationResult.Error(new UserConnectorConnectionFailedException(result.Message));
    }

    /// <summary>
    /// Hangfire makes no retry attempt for this job and deletes it once its single attempt fails.
    /// </summary>
    [Hangfire.AutomaticRetry(Attempts = 0, OnAttemptsExceeded = Hangfire.AttemptsExceededAction.Delete)]
    [HangfireAddons.SkipConcurrentExecution(600)]
    public Task<OperationResult<CollectionActiveDirectoryImportData>> GetADUsersByConnector(LdapUserConnectorDTO setting,
        CancellationToken cancellationToken = new CancellationToken())
    {
        return _ldapProvider.GetActiveDirectoryUsersAsync(new[] { setting }, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Returns the login response together with the refresh token string, which is null when
    /// refresh tokens are disabled for this authentication type.
    /// </summary>
    public async Task<(UserLoginResponse, string)> Login(LoginViewModel model, string authHeader = null,
        CancellationToken cancellationToken = default)
    {
        var authSettings = await _settingsService.GetAdLoginSettings();
        // bool.Parse throws if the stored EnableAdLogin value is not a boolean string.
        var isAdAuthEnabled = bool.Parse(authSettings.Setting["EnableAdLogin"].Value);
        // Kerberos is chosen only when AD login is enabled and both the user name and the password
        // are empty. Any typed credential forces the credential path.
        bool isKerberosAuth = isAdAuthEnabled && string.IsNullOrEmpty(model.UserName) && string.IsNullOrEmpty(model.Password);
    
        var (user, authenticationType) = isKerberosAuth
            ? (await IdentifyByKerberos(authHeader), AuthenticationType.Negotiate)
            : await IdentifyByCredentials(model);

        // The credential path has already checked lockout but not inactivity for unlocked users,
        // and the Kerberos path has checked neither, so this call covers both.
        await EnsureUserNotLocked(user);

        // Only local passwords are checked against policy and expiry; directory and Kerberos
        // logins skip this step.
        if (authenticationType == AuthenticationType.LocalCredentials)
        {
            var passwordValidationResult = await _usersService.ValidatePassword(model.Password, cancellationToken);
            bool isPasswordExpired = await _usersService.IsPasswordExpired(user);

            if (!passwordValidationResult.Key || isPasswordExpired)
            {
                var claimsHelper = new UserClaimsHelper(_userManager, user);
                // The claim is stored on the user, and Refresh later reports it as
                // PasswordChangeRequired in its response.
                await claimsHelper.UpdatePassChangeRequiredClaim(true);
            }
        }


        var (response, refreshToken) = await IssueTokensAsync(user, authenticationType, cancellationToken);

        return (response, refreshToken);
    }

    public async Task<(UserLoginResponse, string)> AuthorizeAsync(ApplicationUser user,
        AuthenticationType authenticationType, CancellationToken cancellationToken = default)
    {
        await EnsureUserNotLocked(user);
        var (response, refreshToken) = await IssueTokensAsync(user, authenticationType, cancellationToken);
        return (response, refreshToken);
    }

    /// <summary>
    /// The license check comes first, so its outcome decides whether any token is generated.
    /// isConcurrent is read after the refresh token is created but before the JWT response is
    /// written, and the audit message reports that case.
    /// </summary>
    private async Task<(UserLoginResponse, string)> IssueTokensAsync(
        ApplicationUser user,
        AuthenticationType authenticationType,
        CancellationToken cancellationToken)
    {
        await _licensesService.CheckOrAllocate(user.Id, cancellationToken);

        var refreshToken = await GenerateRefreshToken(user, authenticationType, cancellationToken);
        var isConcurrent = await _userTokenService.HasActiveTokensAsync(user.Id, cancellationToken);
        var response =
            await _jwtSecurityTokenService.WriteJwtTokenResponseAsync(user, refreshToken, authenticationType,
                cancellationToken);

        // The reset is skipped when the counter is already zero, which avoids a database update on
        // most logins.
        if (user.AccessFailedCount != 0)
            await ResetAccessFailedCounter(user, cancellationToken);

        await _securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
        {
            Action = SecurityLoggableAction.Login,
            ActionResult = AuditOperationResult.Success,
            Subject = AuditSubject.System,
            Resource = "User",
            ResourceId = user.Id,
            Payload = new { UserName = user.UserName ?? "" },
            Message = isConcurrent
                ? "User logged in while having active sessions. Previous tokens invalidated."
                : "User logged in."
        }, cancellationToken);
        // The session log's Entry, which Logout closes.
        await _auditService.RestoreUserSessionTracking(user.Id, user.UserName!);
        
        return (response, refreshToken);
    }

    /// <summary>
    /// Returns null when refresh tokens are disabled, except for OpenId logins, which always
    /// receive one.
    /// </summary>
    private async Task<string> GenerateRefreshToken(ApplicationUser user, AuthenticationType authType,
        CancellationToken cancellationToken)
    {
        var enableRefreshToken = await _settingsService.GetRefreshTokenEnabled("EnabledRefreshToken", cancellationToken);

        if (!enableRefreshToken && authType != AuthenticationType.OpenId)
            return null!;

        var refreshToken = await _jwtSecurityTokenService.GetJwtRefreshToken(user, cancellationToken);

        var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
        // The token object is serialized into its compact JWT string form.
        return tokenHandler.WriteToken(refreshToken);
    }

    /// <summary>
    /// Stores an uploaded avatar under the web root and saves its web-relative URL on the user. The
    /// URL is returned to the caller.
    /// </summary>
    public async Task<string> UpdateAccaunt(IFormFile avatar, ClaimsPrincipal userPrincipal,
        CancellationToken cancellationToken)
    {
        if (avatar == null || avatar.Length == 0)
        {
            throw new ArgumentException("The file is not selected for download");
        }

        var allowedExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif" };
        // The extension is lowercased first, so for example ".PNG" passes the allow-list as
        // ".png".
        var extension = Path.GetExtension(avatar.FileName).ToLowerInvariant();
        if (!allowedExtensions.Contains(extension))
        {
            throw new ArgumentException("Unsupported file format");
        }

        // A new GUID name keeps uploads from overwriting each other and drops the client-supplied
        // file name.
        var fileName = $"{Guid.NewGuid()}{extension}";
        var uploadsFolder = Path.Combine(_environment.WebRootPath, "uploads", "avatars");

        if (!Directory.Exists(uploadsFolder))
        {
            Directory.CreateDirectory(uploadsFolder);
        }

        var filePath = Path.Combine(uploadsFolder, fileName);

        await using (var stream = new FileStream(filePath, FileMode.Create))
        {
            await avatar.CopyToAsync(stream, cancellationToken);
        }

        var userId = userPrincipal.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrEmpty(userId))
        {
            throw new UnauthorizedAccessException("Пользователь не авторизован");
        }

        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
        {
            throw new UnauthorizedAccessException("Пользователь не найден");
        }

        // This URL mirrors the uploadsFolder path under WebRootPath, so the saved file is served
        // from it.
        user.AvatarUrl = "/uploads/avatars/" + fileName;

        var result = await _userManager.UpdateAsync(user);
        if (!result.Succeeded)
        {
            throw new Exception("Error updating user information");
        }

        return user.AvatarUrl;
    }

    /// <summary>
    /// The blocked-token check runs first, so a refresh token already revoked by Logout is refused
    /// before anything else is looked up.
    /// </summary>
    public async Task<(UserLoginResponse, string)> Refresh(string refreshToken, CancellationToken cancellationToken = default)
    {
        if (await _userTokenService.IsRefreshTokenBlockedAsync(refreshToken, cancellationToken))
            throw new RefreshTokenIsBlockedException();

        var previousUserToken = await _userTokenService.GetUserTokenByRefreshToken(refreshToken, cancellationToken);
        // The authentication type of the original login is carried into the new token pair. This
        // keeps an OpenId session an OpenId session across refreshes.
        var authType = previousUserToken.AuthenticationType;

        var enableRefreshToken = await _settingsService.GetRefreshTokenEnabled("EnabledRefreshToken", cancellationToken);
        // With refresh disabled and a non-OpenId login, both values come back null instead of an
        // exception.
        if (!enableRefreshToken && authType != AuthenticationType.OpenId)
            return (null, null);

        var principal = _jwtSecurityTokenService.GetUserClaimsFromToken(refreshToken);
        var username = principal.Claims.FirstOrDefault(f => f.Type == ClaimTypes.Name)?.Value;

        // The user is identified by the Name claim inside the refresh token, so a token without
        // that claim is rejected as invalid.
        if (string.IsNullOrEmpty(username))
            throw new InvalidRefreshTokenException();

        var foundUser = await _userManager.FindByNameAsync(username);
        if (foundUser is null)
            throw new InvalidRefreshTokenException();
        
        if (foundUser.Inactive)
        {
            throw new UserInactiveException(foundUser.UserName, foundUser.Id);
        }

        var (newAccessToken, newRefreshToken) = await _jwtSecurityTokenService
            .GetNewAccessAndRefreshTokensAsync(foundUser, authType, cancellationToken);

        // The new pair is recorded with the previous token's authentication type, the same value
        // as authType.
        await _userTokenService.AddNewUserTokenAsync(
            foundUser.Id, newAccessToken, newRefreshToken, previousUserToken.AuthenticationType, cancellationToken);

        var claimsHelper = new UserClaimsHelper(_userManager, foundUser);
        var response = new UserLoginResponse
        {
            AccessToken = newAccessToken,
            PasswordChangeRequired = await claimsHelper.GetPassChangeRequiredClaim()
        };
        
        cancellationToken.ThrowIfCancellationRequested();
        
        // Writes LastLoginDate straight to the database with a single UPDATE, without loading the
        // user into the change tracker.
        var rows = await _identityDb.Users
            .Where(u => u.Id == foundUser.Id)
            .ExecuteUpdateAsync(s => s
                    .SetProperty(u => u.LastLoginDate, DateTime.UtcNow),
                cancellationToken);
        
        return (response, newRefreshToken);
    }

    /// <summary>
    /// A single UPDATE sets the counter to 0 in the database. The user object passed in keeps its
    /// old AccessFailedCount.
    /// </summary>
    public async Task ResetAccessFailedCounter(ApplicationUser user, CancellationToken cancellationToken = default)
    {
        await _identityDb.Users.Where(u => u.Id == user.Id)
            .ExecuteUpdateAsync(u => u.SetProperty(u => u.AccessFailedCount, 0), cancellationToken);
    }

    /// <summary>
    /// options.IsSelected is always "true" here because the caller filters on it, so bool.Parse
    /// succeeds. "BlockedOn" sets the lockout end minutes after now; for example, 15 at 10:00 gives
    /// 10:15. An unknown value changes nothing, but SaveChangesAsync still runs.
    /// </summary>
    private async Task BlockUserTask(ApplicationUser user, SettingOption options, int minutes)
    {
        if (bool.Parse(options.IsSelected))
        {
            switch (options.Value)
            {
                case "MakeInactive":
                    user.Inactive = true;
                    break;
                case "BlockedOn":
                {
                    var item = _timeProvider.UtcNow.AddMinutes(minutes);
                    user.LockoutEnd = item;
                    break;
                }
            }

            await _identityDb.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Resolves a local user from a Kerberos ticket in the Negotiate header, or throws.
    /// </summary>
    private async Task<ApplicationUser> IdentifyByKerberos(string authHeader)
    {
        _logger.LogInformation("Starting negotiate auth");
        // A header shorter than the nine characters of "Negotiate" is rejected before Substring
        // could fail.
        if (string.IsNullOrEmpty(authHeader) || "Negotiate".Length > authHeader.Length)
        {
            throw new NegotiateException();
        }

        // The first nine characters are dropped, and the rest, including any separating space,
        // goes to the ticket validator.
        var ticket = authHeader.Substring("Negotiate".Length);
        _logger.LogInformation("Auth ticket received");

        var identity = await _ticketValidator.IsValid(ticket);
        _logger.LogInformation("Ticket is valid!");

        var principal = new ClaimsPrincipal(identity);

        // A ticket that validates but yields an unauthenticated identity is logged with its
        // details and then refused.
        if (!principal.Identity.IsAuthenticated)
        {
            _logger.LogError(
                "Error while get user data from ticket.\nIsAuth: {IsAuth}\nUserName: {UserName}",
                principal.Identity?.IsAuthenticated ?? false,
                principal.Identity?.Name ?? string.Empty);

            throw new BusinessValidationException("Error while get user data from kerberos ticket");
        }

        _logger.LogInformation(
            "Successfully getting info from kerberos ticket.\nIsAuth: {IsAuth}\nUserName: {UserName}",
            principal.Identity.IsAuthenticated,
            principal.Identity.Name);

        var userName = GetUserNameByKerberosIdentity(principal.Identity.Name);

        // The reduced ticket name must match a local user name exactly, and a mismatch is audited
        // as a failed negotiate login.
        var user = await _userManager.FindByNameAsync(userName);
        if (user is null)
        {
            await AddAuditLoginFailureRecord("Login by negotiate failure. Login: " + userName);
            throw new BusinessValidationException(_sharedLocalizer["InvalidCredentials"]);
        }

        return user;
    }

    /// <summary>
    /// Empty credentials are refused here. Otherwise a failed lookup is audited and turned into the
    /// same InvalidCredentials error, whatever the cause was.
    /// </summary>
    private async Task<(ApplicationUser, AuthenticationType)> IdentifyByCredentials(LoginViewModel model)
    {
        if (string.IsNullOrEmpty(model.UserName) || string.IsNullOrEmpty(model.Password))
            throw new BusinessValidationException(_sharedLocalizer["InvalidCredentials"]);

        var identity = await GetAuthenticatedUserByCredentials(model.UserName, model.Password);
        if (!identity.IsAuth || identity.User is null)
        {
            await AddAuditLoginFailureRecord("Login by credential failure. Login: " + model.UserName);
            throw new BusinessValidationException(_sharedLocalizer["InvalidCredentials"]);
        }

        return (identity.User, identity.AuthenticationType);
    }

    private static string GetUserNameByKerberosIdentity(string name)
    {
        var ticketName = name;

        if (ticketName is not null)
        {
            if (ticketName.Contains('\\'))
            {
                ticketName = ticketName.Split('\\').Last();
            }

            if (ticketName.Contains('@'))
            {
                ticketName = ticketName.Split('@').First();
            }
        }

        return ticketName;
    }

    /// <summary>
    /// Throws NotFoundException before the transaction starts if the user does not exist.
    /// </summary>
    public async Task Logout(string userId, CancellationToken cancellationToken = default)
    {
        var user = await _db.Users.FirstOrDefaultAsync(p => p.Id == userId, cancellationToken) 
                   ?? throw new NotFoundException("User is not found");
        
        // AsyncFlowOption.Enabled lets the ambient transaction follow the awaits below. Without
        // Complete, disposing the scope rolls back the work that enlisted in it.
        var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
        try
        {
            await _securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
            {
                Action = SecurityLoggableAction.Logout,
                ActionResult = AuditOperationResult.Success,
                Payload = new { user.UserName },
                Message = "Logout by user"
            }, cancellationToken);
            
            // Only tokens that are not yet blocked are loaded, so a second logout finds none and
            // ends no OpenID sessions.
            var activeTokens = await _db.UserTokens
                .Where(w => w.UserId == userId && w.IsBlocked == false)
                .ToArrayAsync(cancellationToken);

            foreach (var token in activeTokens)
            {
                token.IsBlocked = true;
                if (token.AuthenticationType == AuthenticationType.OpenId)
                {
                    // One end-session call is made for each unblocked OpenId token, so a user with
                    // two such tokens triggers two calls.
                    await _openIdProvider.EndSessionAsync(user.UserName, cancellationToken);
                }
            }
            // The token blocks are saved before the license is released and the session entry is
            // closed, and all three run inside the scope.
            await _db.SaveChangesAsync(cancellationToken);
            await _licensesService.CollectIfConcurrent(userId, "Logout", cancellationToken);
            await _auditService.CloseUserEntryAuditRecord(userId, cancellationToken);
            // Complete is reached only if every step above succeeded. An exception skips it, so
            // the finally block disposes an incomplete scope.
            scope.Complete();
            
            _logger.LogWarning("[Logout] [{Date}] User {userId} has been logged out", DateTime.UtcNow, userId);

        }
        finally
        {
            scope.Dispose();
        }
    }
}
