/*
 * Issues and validates HMAC-SHA256 JWTs for users and for identity-less tickets. Login code calls
 * WriteJwtTokenResponseAsync or GetNewAccessAndRefreshTokensAsync. These read lifetimes from the
 * settings service, build an access token from the user's roles and may add a refresh token. Each
 * refresh token schedules a Hangfire job, tracked in the cache under the user id, that at expiry
 * audits the event and blocks the user's active tokens. Tickets and GetUserClaimsFromToken use the
 * TokenKey setting, while user tokens are signed with SecuritySettings JwtSettings Key.
 */
using Hangfire;

using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

using WelveLia.Application.Common.Caching;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Helpers;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.Infrastructure.Auth;
using WelveLia.Infrastructure.Extensions;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Utilities;
using WelveLia.Models.Audit;
using WelveLia.Models.Enums;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity;

using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Shared.Constants;

namespace WelveLia.Services
{
    public class JwtSecurityTokenService(IConfiguration configuration,
        PSDatabaseContext db,
        UserManager<ApplicationUser> userManager,
        ILogger<JwtSecurityTokenService> logger,
        ICacheService cache,
        ISettingsService settingsService,
        ISecurityAuditService securityAuditService,
        IUserTokenService userTokenService,
        IDateTimeProvider timeProvider) : IJwtSecurityTokenService
    {
        private readonly IConfiguration _configuration = configuration;
        private readonly PSDatabaseContext _db = db;
        private readonly UserManager<ApplicationUser> _userManager = userManager;
        private readonly ILogger<JwtSecurityTokenService> _logger = logger;
        private readonly ICacheService _cache = cache;
        private readonly ISettingsService _settingsService = settingsService;
        private readonly ISecurityAuditService _securityAuditService = securityAuditService;
        private readonly IUserTokenService _userTokenService = userTokenService;
        private readonly IDateTimeProvider _timeProvider = timeProvider;

        /// <summary>
        /// The ticket carries only the fixed name TicketUser and a Report claim of "true" or
        /// "false" (bool.ToString lowered), signed with TokenKey. It is saved as an unblocked
        /// UserToken before being returned.
        /// </summary>
        public async Task<string> GetTicketAsync(DateTime expires, bool report = false)
        {

            var authClaims = new List<Claim>
            {
                new Claim(ClaimTypes.Name, "TicketUser"),
                new Claim("Report", report.ToString().ToLower())
            };

            var key = _configuration["TokenKey"];
            var signingKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
            var signingCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256);

            var expiringToken = new JwtSecurityToken(
                    claims: authClaims,
                    notBefore: _timeProvider.UtcNow,
                    expires: expires,
                    signingCredentials: signingCredentials);

            var encodedJwt = new JwtSecurityTokenHandler().WriteToken(expiringToken);

            await _db.AddAsync(new UserToken { AccessToken = encodedJwt, IsBlocked = false });
            await _db.SaveChangesAsync();
            return encodedJwt;
        }
        /// <summary>
        /// The refresh token carries only the user name and a purpose claim, no roles. It lives for
        /// TokenLifeTime plus InactivityTime minutes, e.g. 30 + 15 = 45 minutes from now.
        /// </summary>
        public async Task<JwtSecurityToken> GetJwtRefreshToken(ApplicationUser user, CancellationToken cancellationToken)
        {
            List<Claim> claims = [
                new(ClaimTypes.Name, user.UserName),
                new("purpose", "refresh"),
                ];



            var lifetime = await _settingsService.GetTokenLifetimeSettingValue("TokenLifeTime", cancellationToken);
            var inactiveTime = await _settingsService.GetTokenLifetimeSettingValue("InactivityTime", cancellationToken);
            var lifetimeInMinutes = lifetime + inactiveTime;

            var now = _timeProvider.UtcNow;
            var jwt = new JwtSecurityToken(
            notBefore: now,
            expires: now.AddMinutes(lifetimeInMinutes),
            claims: claims,
            signingCredentials: GetSigningCredentials());

            // One expiry job per user is kept: the job id cached for the previous refresh token is
            // deleted first, so each refresh pushes the blocking later.
            if (_cache.TryGetValue<string>(user.Id, out var scheduleId))
            {
                BackgroundJob.Delete(scheduleId);
            }

            // The job fires at the refresh token's expiry, and its id is cached for the same span
            // so the next refresh can find it. A scheduling or caching failure is only logged, and
            // the token is still returned.
            try
            {
                var hangeFireId = BackgroundJob.Schedule(
                    () => AddSecurityAuditWhenRefreshTokenExpires(user),
                    now.AddMinutes(lifetimeInMinutes));

                _cache.Set(user.Id, hangeFireId, TimeSpan.FromMinutes(inactiveTime + lifetime));
            }
            catch (Exception ex)
            {
                _logger.LogInformation("Ошибка метод Hangfire.BackgroundJob - {JwtSecurityTokenName} {ExMessage}", nameof(GetJwtRefreshToken), ex.Message);
            }
            return jwt;
        }

        public ClaimsPrincipal GetUserClaimsFromToken(string jwtToken)
        {
            var key = _configuration["TokenKey"];


            var signingKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
            // This LifetimeValidator replaces the default check and only requires expiry later
            // than DateTime.UtcNow, ignoring notBefore and clock skew. A token without exp fails
            // because comparing a null DateTime? yields false. Issuer, audience and actor are not
            // checked, only the TokenKey signature.
            var tokenValidationParameters = new TokenValidationParameters
            {
                LifetimeValidator = (before, expires, token, param) => expires > DateTime.UtcNow,
                ValidateAudience = false,
                ValidateIssuer = false,
                ValidateActor = false,
                ValidateLifetime = true,
                IssuerSigningKey = signingKey,
                ValidateIssuerSigningKey = true
            };
            var tokenHandler = new JwtSecurityTokenHandler();
            // ValidateToken throws on a bad signature or failed lifetime, so callers get an
            // exception rather than a null principal.
            var principal = tokenHandler.ValidateToken(jwtToken, tokenValidationParameters, out _);



            return principal;
        }

        /// <summary>
        /// Issues an access token for TokenLifeTime minutes and stamps the last login date. It then
        /// reads the password-change flag and stores the access token with the given refresh token
        /// and authentication type.
        /// </summary>
        public async Task<UserLoginResponse> WriteJwtTokenResponseAsync(ApplicationUser user, string encodedRefreshToken, AuthenticationType authenticationType, CancellationToken token = default)
        {
            var lifetime = await _settingsService.GetTokenLifetimeSettingValue("TokenLifeTime", token);
            var encodedJwt = await GetEncodedJwtSecurityToken(user, lifetime);
            await UpdateUserLastLoginDate(user);
            var claimsHelper = new UserClaimsHelper(_userManager, user);
            var passwordChangeRequired = await claimsHelper.GetPassChangeRequiredClaim();

            var response = new UserLoginResponse
            {
                AccessToken = encodedJwt,
                PasswordChangeRequired = passwordChangeRequired
            };
            await _userTokenService.AddNewUserTokenAsync(user.Id, encodedJwt, encodedRefreshToken, authenticationType, token);
            return response;
        }

        public async Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(ApplicationUser user, AuthenticationType authType, CancellationToken cancellationToken = default)
        {

            var lifetime = await _settingsService.GetTokenLifetimeSettingValue("TokenLifeTime", cancellationToken);
            var accessToken = await GetEncodedJwtSecurityToken(user, lifetime);
            var refreshTokenEnabled = await _settingsService.GetRefreshTokenEnabled("EnabledRefreshToken", cancellationToken);

            string? refreshToken = null;
            // SAML2 logins always get a refresh token, whatever EnabledRefreshToken says;
            // otherwise refreshToken stays null.
            if (refreshTokenEnabled || authType == AuthenticationType.Saml2)
            {
                var jwtHandler = new JwtSecurityTokenHandler();
                var jwtRefreshToken = await GetJwtRefreshToken(user, cancellationToken);
                refreshToken = jwtHandler.WriteToken(jwtRefreshToken);
            }



            // Cancellation is checked only after both tokens exist, so a cancelled call may
            // already have rescheduled the expiry job.
            cancellationToken.ThrowIfCancellationRequested();

            return (accessToken, refreshToken);
        }

        /// <summary>
        /// Runs from the Hangfire job scheduled by GetJwtRefreshToken. It records a failed
        /// TokenExpired audit attributed to the system before blocking all the user's active
        /// tokens.
        /// </summary>
        public async Task AddSecurityAuditWhenRefreshTokenExpires(ApplicationUser user)
        {

            const string message = "Token has expired";
            var logArguments = new SecurityLogArguments<SecurityLoggableAction>
            {
                Action = SecurityLoggableAction.TokenExpired,
                ActionResult = AuditOperationResult.Failed,
                Subject = AuditSubject.System,
                Payload = new { user.UserName },
                Message = message
            };
            await _securityAuditService.LogInfo(logArguments);

            await _userTokenService.BlockActiveTokensAsync(user.Id);
        }

        /// <summary>
        /// Reads SecuritySettings from configuration on every call and signs with the UTF-8 bytes
        /// of JwtSettings.Key.
        /// </summary>
        private SigningCredentials GetSigningCredentials()
        {
            var securitySettingsSection = _configuration.GetSection("SecuritySettings");
            var securitySettings = securitySettingsSection.Get<SecuritySettings>();
            var key = securitySettings.JwtSettings.Key;
            var signingKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
            var signingCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256);
            return signingCredentials;
        }
        public async Task<string> GetEncodedJwtSecurityToken(string userId, int lifetimeInMinutes, bool report = false)
        {
            var user = await _userManager.FindByIdAsync(userId);

            return await GetEncodedJwtSecurityToken(user, lifetimeInMinutes, report);
        }


        /// <summary>
        /// Keeps only permissions whose text contains a dot followed by AllowOperationType.Read.
        /// </summary>
        private List<string> FilterPermissionsByMissingLicense(List<string> permissions)
        {
            return permissions.Where(x => x.Contains("." + AllowOperationType.Read)).ToList();
        }

        /// <summary>
        /// ToClaims turns the user's role names and the report flag into claims. The token is valid
        /// from now for lifetimeInMinutes.
        /// </summary>
        private async Task<string> GetEncodedJwtSecurityToken(ApplicationUser user, int lifetimeInMinutes,
            bool report = false)
        {

            var roles = await _userManager.GetRolesAsync(user);

            var userClaims = user.ToClaims(roles, report);

            var now = _timeProvider.UtcNow;

            var jwt = new JwtSecurityToken(
                notBefore: now,
                expires: now.AddMinutes(lifetimeInMinutes),
                claims: userClaims,
                signingCredentials: GetSigningCredentials());

            return new JwtSecurityTokenHandler().WriteToken(jwt);
        }

        /// <summary>
        /// ExecuteUpdateAsync sends one UPDATE without the change tracker, so the passed user
        /// object keeps its old LastLoginDate in memory. A failure is only logged as a warning and
        /// login continues.
        /// </summary>
        private async Task UpdateUserLastLoginDate(ApplicationUser user)
        {
            try
            {
                var loginDate = _timeProvider.UtcNow;
                await _db.Users
                    .Where(u => u.Id == user.Id)
                    .ExecuteUpdateAsync(s => s.SetProperty(u => u.LastLoginDate, loginDate));
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "Не удалось обновить LastLoginDate для пользователя {UserId}. Операция некритична.", user.Id);
            }
        }
    }
}
