/*
 * Sets JwtBearerOptions for the default JwtBearer scheme so that bearer tokens are checked against
 * a symmetric key from JwtSettings. The token must have an expiry later than the current UTC time,
 * while issuer, audience and actor are not validated.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace WelveLia.Infrastructure.Auth.Jwt
{
		/// <summary>
		/// this handles symmetric key validation of bearer tokens
		/// </summary>
		public class ConfigureJwtBearerOptions : IConfigureNamedOptions<JwtBearerOptions>
		{
				private readonly JwtSettings _jwtSettings;

				public ConfigureJwtBearerOptions(
						IOptions<JwtSettings> jwtSettings)
				{
					_jwtSettings = jwtSettings.Value;
				}

				public void Configure(JwtBearerOptions options)
				{
					// The unnamed overload passes an empty name, which does not match the scheme
					// check below, so it leaves the options unchanged.
					Configure(string.Empty, options);
				}

				public void Configure(string name, JwtBearerOptions options)
				{
					if (name != JwtBearerDefaults.AuthenticationScheme)
					{
						return;
					}

					
					// The configured key string is used as UTF-8 bytes for the signing key.
					// JwtSettings.Validate rejects an empty Key.
					var keyBytes = Encoding.UTF8.GetBytes(_jwtSettings.Key);


					options.RequireHttpsMetadata = true;
					// The custom lifetime validator compares the expiry with the exact UTC time,
					// with no clock-skew allowance. A token without an expiry fails, and the
					// not-before time is ignored.
					options.TokenValidationParameters = new TokenValidationParameters
					{
							LifetimeValidator = (before, expires, token, param)
									=> expires != null && expires > DateTime.UtcNow,
							ValidateAudience = false,
							ValidateIssuer = false,
							ValidateActor = false,
							ValidateLifetime = true,
							IssuerSigningKey = new SymmetricSecurityKey(keyBytes),
							ValidateIssuerSigningKey = true
					};
				}
		}
}
