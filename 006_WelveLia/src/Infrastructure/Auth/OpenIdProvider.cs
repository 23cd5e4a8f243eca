/*
 * Runs the OpenID Connect authorization-code flow with PKCE against configured user connectors.
 * AuthorizeAsync creates a state, a nonce and a PKCE pair, caches the nonce and verifier under the
 * state for ten minutes, and returns the provider's authorization URL. AuthenticateAsync takes
 * that cached attempt back by state, exchanges the code for tokens, validates the ID token, maps
 * claims into user data and caches the provider session under the user name. EndSessionAsync later
 * reads that session to end it at the provider. The cache is the only state shared between calls,
 * so each step only works after the one before it for the same state or user.
 */
using System.Buffers.Text;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.Core.Identity.Users;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Exceptions.Concrete;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Shared.Operations;
using IOpenIdProvider = WelveLia.Infrastructure.Auth.IOpenIdProvider;
using ICacheService = WelveLia.Application.Common.Caching.ICacheService;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using WelveLia.DTOs.Core.Identity.OpenId;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.Exceptions.UserConnector;
using WelveLia.Common.Extensions;
using Exception = System.Exception;
using IHttpContextAccessor = Microsoft.AspNetCore.Http.IHttpContextAccessor;
using JsonWebToken = Microsoft.IdentityModel.JsonWebTokens.JsonWebToken;
using JsonWebTokenHandler = Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler;
using QueryHelpers = Microsoft.AspNetCore.WebUtilities.QueryHelpers;

namespace WelveLia.Infrastructure.Auth;

public sealed class OpenIdProvider(
    ICacheService cacheService,
    ILogger<OpenIdProvider> logger,
    ISettingsService settingsService,
    IHttpClientFactory httpClientFactory,
    IHttpContextAccessor httpContextAccessor,
    IUserConnectorService<OpenIdUserConnectorDTO> connectorService)
    : IOpenIdProvider
{
    /// <summary>
    /// Base of the callback address. GetRedirectUri appends the connector id, and the same URI is
    /// sent in both the authorization request and the code exchange, because OpenID Connect
    /// requires the two to match.
    /// </summary>
    private const string CallbackPath = "api/v0/ex-auth/auth-openid-callback";
    /// <summary>
    /// Used both as the cache lifetime of an authorization attempt and as the validator's
    /// NonceLifetime, so a login must return to the callback within ten minutes.
    /// </summary>
    private static readonly TimeSpan AuthorizationLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Read on every access from the current HTTP context, so redirect URIs follow the host of the
    /// incoming request.
    /// </summary>
    private string HostName => httpContextAccessor.GetHostNameSafe();

    public async Task<OpenIdAuthResult> AuthorizeAsync(int connectorId, CancellationToken cancellationToken = default)
    {
        var connector = await GetEnabledConnectorAsync(connectorId, cancellationToken);

        var pkce = Pkce.Create();
        // The nonce comes from the same validator that later checks it, so its format fits the
        // RequireTimeStampInNonce check.
        var nonce = TokenValidator.GenerateNonce()!;          // csrf
        // Sixteen GUID bytes encode to a 22-character base64url string, which is also the cache
        // key for this attempt.
        var state = Base64Url.EncodeToString(Guid.NewGuid().ToByteArray());   // для авторизации при redirect

        var authorizationAttempt = new AuthorizationAttempt
        {
            Nonce = nonce,
            CodeVerifier = pkce.CodeVerifier
        };

        // Cached before the URL is returned so the callback can find it; once the entry expires,
        // AuthenticateAsync throws NotFoundException.
        await cacheService.SetAsync(state, authorizationAttempt, AuthorizationLifetime, cancellationToken);

        var client = httpClientFactory.CreateOpenIdClient(connector.Url);
        // Reads the provider's discovery document to get the authorization endpoint.
        var config = await client.ConfigurationManager.GetConfigurationAsync(cancellationToken);
        var @params = new Dictionary<string, string>
        {
            ["state"] = state,
            ["nonce"] = nonce,
            ["response_type"] = "code",
            ["client_id"] = connector.ClientId,
            ["redirect_uri"] = GetRedirectUri(connectorId),
            ["code_challenge"] = pkce.CodeChallenge,
            ["code_challenge_method"] = pkce.ChallengeMethod,
            ["scope"] = string.Join(' ', "openid", "email", "profile")
        };

        var uri = config.AuthorizationEndpoint;
        var authorizationAddress = QueryHelpers.AddQueryString(uri, @params);

        return new OpenIdAuthResult
        {
            AuthorizationAddress = authorizationAddress
        };
    }

    public async Task<OpenIdUserDataDTO> AuthenticateAsync(string code, string state, int connectorId, CancellationToken cancellationToken = default)
    {
        var connector = await GetEnabledConnectorAsync(connectorId, cancellationToken);

        var attempt = await cacheService.GetAsync<AuthorizationAttempt>(state, cancellationToken);

        if (attempt is null)
            throw new NotFoundException("Open ID authorization attempt not found");

        // Removed before the code exchange, so each state can be used only once; if the exchange
        // or validation then fails, the user must start again from AuthorizeAsync.
        await cacheService.RemoveAsync(state, cancellationToken);

        var client = httpClientFactory.CreateOpenIdClient(connector.Url);

        var request = new OpenIdCodeExchangeRequest
        {
            Code = code,
            ClientId = connector.ClientId,
            RedirectUri = GetRedirectUri(connectorId),
            CodeVerifier = attempt.CodeVerifier,
            ClientSecret = connector.ClientSecret
        };

        // The provider compares the SHA-256 of this verifier with the challenge sent earlier. A
        // failure here happens outside the try block, so no end-session call follows.
        var tokens = await client.ExchangeCodeAsync(request, cancellationToken);

        // Any failure in validation, claim mapping or session caching ends the just-issued
        // provider session with its refresh token, then rethrows the original exception.
        try
        {
            var token = new JsonWebToken(tokens.IdToken);

            await ValidateToken(new TokenValidationContext
            {
                Token = token,
                State = state,
                Nonce = attempt.Nonce,
                ClientId = connector.ClientId,
                TokenEndpointResponse = tokens,
                RequiredClaims = connector.ClaimsMapping.Values,
                ConfigurationManager = client.ConfigurationManager
            });

            // Mapping keys are target field names such as "Name"; the values are claim names in
            // the token. Sub is read directly, without the mapping.
            var claims = new ClaimsMapper(token, connector.ClaimsMapping);

            var user = new OpenIdUserDataDTO
            {
                Sub = token.GetPayloadValue<string>("sub"),
                Name = claims.GetValue<string>("Name"),
                Email = claims.GetValue<string>("Email"),
                DisplayName = claims.GetValue<string>("DisplayName")
            };

            var session = new OpenIdSession
            {
                ConnectorId = connectorId,
                AccessToken = tokens.AccessToken,
                RefreshToken = tokens.RefreshToken
            };

            // The setting is taken as minutes for the session cache lifetime.
            var expiresIn = await settingsService.GetTokenLifetimeSettingValue("TokenLifeTime", cancellationToken);
            
            // Keyed by user name, so a later login of the same user replaces the earlier session
            // entry.
            await cacheService.SetAsync(GetSessionKey(user.Name), session, TimeSpan.FromMinutes(expiresIn), cancellationToken);
            
            return user;
        }
        catch
        {
            var end = new OpenIdEndSessionRequest
            {
                ClientId = connector.ClientId,
                ClientSecret = connector.ClientSecret,
                RefreshToken = tokens.RefreshToken
            };

            await client.EndSessionAsync(end, cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Never throws for a missing session or connector, nor for a provider failure: each case is
    /// only logged. The cache entry is removed only once the connector has been found.
    /// </summary>
    public async Task EndSessionAsync(string username, CancellationToken token = default)
    {
        var sessionKey = GetSessionKey(username);
        var session = await cacheService.GetAsync<OpenIdSession>(sessionKey, token);

        if (session is null)
        {
            logger.LogWarning("User {Username} OIDC session is not found", username);
            return;
        }

        // No enabled check here, unlike GetEnabledConnectorAsync, so a session can still be ended
        // after its connector is disabled.
        var operation = await connectorService.GetConnectorByIdAsync(session.ConnectorId, token);

        if (operation.Status != StatusOperation.Success)
        {
            logger.LogWarning("User {Username} OIDC session connector is not found {ConnectorId}", username, session.ConnectorId);
            return;
        }

        try
        {
            var connector = operation.Result!;
            var client = httpClientFactory.CreateOpenIdClient(connector.Url);

            var request = new OpenIdEndSessionRequest
            {
                ClientId = connector.ClientId,
                ClientSecret = connector.ClientSecret,
                RefreshToken = session.RefreshToken
            };

            await client.EndSessionAsync(request, token);

            logger.LogInformation("User {Username} OIDC session was aborted", username);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "User {Username} OIDC session abort failed", username);
        }
        finally
        {
            // Runs even if the provider call fails, so a failed logout is not retried from this
            // entry.
            await cacheService.RemoveAsync(sessionKey, token);
        }
    }
    
    public Task<ConnectionCheckResult> CheckConnection(string url, CancellationToken token = default)
    {
        var client = httpClientFactory.CreateOpenIdClient(url);
        return client.CheckConnectionAsync(token);
    }

    private static string GetSessionKey(string username)
    {
        // For example, user "admin" gives the key "oidc-session:admin".
        return $"oidc-session:{username}";
    }


    private string GetRedirectUri(int connectorId)
    {
        return $"{HostName}/{CallbackPath}/{connectorId}";
    }

    private async Task<OpenIdUserConnectorDTO> GetEnabledConnectorAsync(int connectorId, CancellationToken cancellationToken)
    {
        var operation = await connectorService.GetConnectorByIdAsync(connectorId, cancellationToken);
        
        // NotFound maps to a connector-not-found exception. Any other non-success status rethrows
        // the operation's own exception, or the same not-found exception if it has none.
        if (operation.Status == StatusOperation.NotFound)
            throw new UserConnectorNotFoundException();
        
        if (operation.Status != StatusOperation.Success)
            throw operation.Exception ?? new UserConnectorNotFoundException();
        
        var connector = operation.Result!;

        // A disabled connector gets its own exception, distinct from a missing one.
        if (!connector.Connector.IsEnabled)
            throw new UserConnectorNotFoundEnabledException();

        return connector;
    }

    /// <summary>
    /// Checks run in three stages: mapped claims must be present, then the signature and audience,
    /// then the OpenID protocol checks on state, nonce and sub. The first failure throws.
    /// </summary>
    private static async Task ValidateToken(TokenValidationContext context)
    {
        // RequiredClaims are the claim names from the connector mapping. Every absent one is
        // collected, so a single exception reports them all.
        var absentClaims = context.RequiredClaims.Where(claim => !context.Token.TryGetClaim(claim, out _)).ToArray();

        if (absentClaims.Length > 0)
            throw new OpenIdRequiredClaimNotPresentException(absentClaims);

        var handler = new JsonWebTokenHandler();
        // Signing keys come through the provider's configuration manager, and the audience must
        // equal the client id. Checks not set here keep the library defaults.
        var validation = new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true,
            ValidAudience = context.ClientId,
            ConfigurationManager = context.ConfigurationManager,
        };

        var validationResult = await handler.ValidateTokenAsync(context.Token, validation);

        if (!validationResult.IsValid)
            throw validationResult.Exception;

        var response = context.TokenEndpointResponse;
        
        // The ID token is parsed again as JwtSecurityToken, because this validator takes that
        // type.
        TokenValidator.ValidateTokenResponse(new OpenIdConnectProtocolValidationContext
        {
            State = context.State,
            Nonce = context.Nonce,
            ProtocolMessage = response,
            ClientId = context.ClientId,
            ValidatedIdToken = new JwtSecurityToken(response.IdToken)
        });
    }

    private sealed class ClaimsMapper(JsonWebToken token, Dictionary<string, string> mapping)
    { 
        /// <summary>
        /// Returns default when the mapping is null, when the target has no mapping, or when the
        /// mapped claim is absent or cannot be read as T.
        /// </summary>
        public T? GetValue<T>(string target)
        {
            var from = mapping?.GetValueOrDefault(target);
            
            if (from is null)
                return default;

            if (!token.TryGetPayloadValue(from, out T? value))
                return default;

            return value;
        }
    }

    /// <summary>
    /// Carries what the callback needs from AuthorizeAsync, kept in the cache under the state.
    /// </summary>
    private sealed record AuthorizationAttempt
    {
        public required string Nonce { get; init; }
        public required string CodeVerifier { get; init; }
    }

    /// <summary>
    /// Kept in the cache under the user name so EndSessionAsync can later revoke the refresh token
    /// with the right connector.
    /// </summary>
    private sealed record OpenIdSession
    {
        public required int ConnectorId { get; init; }
        public required string AccessToken { get; init; }
        public required string RefreshToken { get; init; }
    }

    private sealed record Pkce(string CodeVerifier, string CodeChallenge)
    {
        public string ChallengeMethod => "S256";

        public static Pkce Create()
        {
            // 32 random bytes give a 43-character base64url verifier, the minimum length PKCE
            // allows.
            var verifierBytes = RandomNumberGenerator.GetBytes(32); 
            var verifier = Base64Url.EncodeToString(verifierBytes);  // для сравнения

            // S256 challenge: base64url of the SHA-256 of the ASCII verifier, where 32 hash bytes
            // encode to 43 characters.
            var challengeBytes = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
            var challenge = Base64Url.EncodeToString(challengeBytes); // для обращения к провайдеру

            return new Pkce(verifier, challenge);
        }
    }

    private sealed record TokenValidationContext
    {
        public required string State { get; init; }
        public required string Nonce { get; init; }
        public required string ClientId { get; init; }
        public required JsonWebToken Token { get; init; }
        public required ICollection<string> RequiredClaims { get; init; }
        public required OpenIdConnectMessage TokenEndpointResponse { get; init; }
        public required BaseConfigurationManager ConfigurationManager { get; init; }
    }

    /// <summary>
    /// One static validator serves both nonce generation and response validation, with state,
    /// nonce, sub and a nonce timestamp all required.
    /// </summary>
    private static readonly OpenIdConnectProtocolValidator TokenValidator = new()
    {
        RequireSub = true,           // sub - обязателен. это идентификатор для связи пользователей
        RequireNonce = true,         // обязателен csrf от угона токенов
        RequireState = true,         // обязателен аутентификация при redirect запросах
        RequireStateValidation = true,
        RequireTimeStampInNonce = true,
        NonceLifetime = AuthorizationLifetime // 10 минут для возврата на колбек
    };
}
