/*
 * JWT configuration values. Validation only requires a non-empty Key; it does not check the two
 * expiration values, so zero or negative numbers pass.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Infrastructure.Auth.Jwt
{
	public class JwtSettings : IValidatableObject
	{
		public string Key { get; set; } = string.Empty;
		public int TokenExpirationInMinutes { get; set; }
		public int RefreshTokenExpirationInDays { get; set; }

		public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
		{
			if (string.IsNullOrEmpty(Key))
			{
				yield return new ValidationResult("No Key defined in JwtSettings config", new[] { nameof(Key) });
			}
		}
	}
}
