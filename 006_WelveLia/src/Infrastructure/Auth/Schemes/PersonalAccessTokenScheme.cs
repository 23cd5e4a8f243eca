/*
 * Defines an ASP.NET Core authentication scheme that authenticates HTTPS requests by a personal
 * access token. The handler looks for the token first in the configured header and, failing that,
 * in a Bearer Authorization header. It checks the token's format, validates it, and builds a
 * principal from the claims the provider returns. A malformed value in the dedicated header fails
 * authentication, while a Bearer value not shaped like a token gives no result.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using WelveLia.DTOs.Core.Identity;
using WelveLia.Services.Core.AccessRules;
using WelveLia.Services.Interfaces.Core.Identity;

namespace WelveLia.Infrastructure.Auth.Schemes;

/// <summary>
/// Схема аутентификации по персональным токенам доступа (PAT).
/// </summary>
public static class PersonalAccessTokenScheme
{
	/// <summary>
	/// Настройки схемы аутентификации по PAT 
	/// </summary>
	public sealed class Options : AuthenticationSchemeOptions
	{
		/// <summary>
		/// Заголовок, из которого получаем токен.
		/// </summary>
		public string TokenHeader { get; set; } = null!;

		public override void Validate()
		{
			// Options validation rejects a null, empty or whitespace header name, and the
			// exception message is the property name.
			if (string.IsNullOrWhiteSpace(TokenHeader))
				throw new ArgumentException(nameof(TokenHeader));
		}
	}

	public sealed class Handler : AuthenticationHandler<Options>
	{
		private IPersonalAccessTokenProvider _tokenProvider;
		private IPersonalAccessTokenValidator _tokenValidator;

		public Handler(
			UrlEncoder encoder,
			ILoggerFactory logger,
			IOptionsMonitor<Options> options,
			IPersonalAccessTokenProvider tokenProvider,
			IPersonalAccessTokenValidator tokenValidator) : base(options, logger, encoder)
		{
			_tokenProvider = tokenProvider;
			_tokenValidator = tokenValidator;
		}

		/// <summary>
		/// Steps run in order: transport check, token lookup, format check, validation, then claim
		/// loading. Any early exit returns before the validator or provider is called.
		/// </summary>
		protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
		{
			// Plain HTTP requests get NoResult, so a token sent without TLS is never checked by
			// this scheme.
			if (!Request.IsHttps)
				return AuthenticateResult.NoResult();

			if (!Request.Headers.TryGetValue(Options.TokenHeader, out StringValues personalAccessToken))
			{
				// Fallback: если в заголовке токена нет, пробуем найти его в заголовке Authorization.
				// Это позволяет использовать PAT через стандартную схему Bearer.
				var authorizationHeader = Request.Headers[HeaderNames.Authorization].ToString();
				
				// A missing header, or one without the case-insensitive "Bearer " prefix, means
				// there is no token. For "Bearer abc", the slice after the 7-character prefix
				// gives "abc".
				if (string.IsNullOrEmpty(authorizationHeader)
					|| !authorizationHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
				{
					return AuthenticateResult.NoResult();
				}

				// Достаем токен после префикса "Bearer "
				personalAccessToken = authorizationHeader["Bearer ".Length..];
				
				// Если это не токен, игнорируем данный запрос
				if (!PersonalAccessTokenFormat.IsWellFormed(personalAccessToken!))
					return AuthenticateResult.NoResult();
			}
			else if (!PersonalAccessTokenFormat.IsWellFormed(personalAccessToken!))
			{
				// Unlike the Bearer path, a malformed value in the dedicated header is an explicit
				// failure.
				return AuthenticateResult.Fail(
					new FormatException("Значение заголовка не соответствует формату токена доступа."));
			}

			IEnumerable<Claim> tokenClaims;

			// Only cryptographic and credential-store exceptions are caught, logged and turned
			// into a failure; any other exception propagates.
			try
			{
				PatValidationResult validationResult =
					await _tokenValidator.Validate(personalAccessToken!, Context.RequestAborted);

				// Any validation error fails the request, with all errors wrapped in one
				// AggregateException. Claims are loaded only for a token that has no errors.
				if (validationResult.Errors.Count > 0)
				{
					var aggregateEx = new AggregateException(validationResult.Errors);
					return AuthenticateResult.Fail(aggregateEx);
				}

				tokenClaims = await _tokenProvider.GetTokenClaims(personalAccessToken!, Context.RequestAborted);
			}
			catch (Exception ex) when (ex is
				System.Security.Cryptography.CryptographicException or
				CredentialStoreUnavailableException)
			{
				Logger.LogError(ex, "Не удалось проверить персональный токен доступа");
				return AuthenticateResult.Fail(ex);
			}

			// Giving the identity the scheme name as its authentication type makes it count as
			// authenticated.
			var claimsIdentity = new ClaimsIdentity(tokenClaims, Scheme.Name);
			var claimsPrincipal = new ClaimsPrincipal(claimsIdentity);

			var ticket = new AuthenticationTicket(claimsPrincipal, Scheme.Name);
			
			return AuthenticateResult.Success(ticket);
		}
	}

	public static class Defaults
	{
		/// <summary>
		/// Действующая схема аутентификации 
		/// </summary>
		public const string SchemeName = "Personal Access Token";

		/// <summary>
		/// Заголовок по умолчанию, из которого получаем токен.
		/// </summary>
		public const string HeaderName = "Personal-Access-Token";
	}
}
