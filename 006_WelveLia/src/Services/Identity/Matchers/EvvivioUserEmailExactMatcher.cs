/*
 * Finds employee candidates for an identity user by an exact match of the user's Email against the
 * Email property of employees. The flow is the same as in the AdObjectId matcher: load the user,
 * query IEmployeePropertyReader, and map each row id to a MatchCandidate with the configured email
 * confidence and a hash of the email as evidence. TierOrder is 1, one above that matcher.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Identity.Matchers;
using WelveLia.Application.Identity;
using WelveLia.Application.Identity.Logging;
using WelveLia.Domain.Identity.Configuration;
using WelveLia.Infrastructure.Identity;

namespace WelveLia.Services.Identity.Matchers;

/// <summary>
/// C2.5a (T0b): совпадение
/// AspNetUsers.Email (основной identity-якорь пользователя)
/// с property Email у Employee.
/// </summary>
public sealed class EvvivioUserEmailExactMatcher : IUserEmployeeMatcher
{
	private readonly UserManager<ApplicationUser> userManager;
	private readonly IEmployeePropertyReader propertyReader;
	private readonly IOptions<IdentityResolutionOptions> options;
	private readonly ILogger<EvvivioUserEmailExactMatcher> logger;

	public EvvivioUserEmailExactMatcher(
		UserManager<ApplicationUser> userManager,
		IEmployeePropertyReader propertyReader,
		IOptions<IdentityResolutionOptions> options,
		ILogger<EvvivioUserEmailExactMatcher> logger)
	{
		this.userManager = userManager;
		this.propertyReader = propertyReader;
		this.options = options;
		this.logger = logger;
	}

	public int TierOrder => 1;

	public string TierName => "T0b:EmailExact";

	public async Task<IReadOnlyList<MatchCandidate>> FindCandidatesAsync(
		Guid userId,
		CancellationToken cancellationToken)
	{
		// The Guid is passed as its default-format invariant string because FindByIdAsync takes a
		// string key.
		var user = await userManager.FindByIdAsync(userId.ToString(null, System.Globalization.CultureInfo.InvariantCulture));
		// If there is no user or the email is blank, the tier ends with an empty list and no log
		// entry.
		if (user is null || string.IsNullOrWhiteSpace(user.Email))
		{
			return Array.Empty<MatchCandidate>();
		}

        // The email is passed exactly as stored, with no trimming or case folding here.
        var employeeRowIds = await propertyReader.FindEmployeesByPropertyAsync(
			"Email", user.Email, cancellationToken);

		if (employeeRowIds.Count == 0)
		{
			// The log records the email only as a hash.
			logger.LogDebug(
				"{TierName}: для пользователя {UserId} не найдено Employee с Email={EmailHash}",
				TierName,
				userId,
				IdentityEvidenceHasher.Hash(user.Email));
			return Array.Empty<MatchCandidate>();
		}

		// All candidates share the configured EmailConfidence, cast to float.
		var confidence = (float)this.options.Value.EmailConfidence;
		var evidenceHash = IdentityEvidenceHasher.Hash(user.Email);

		return employeeRowIds
			.Select(rowId => new MatchCandidate(
				rowId,
				IdentityMatchMethod.EmailExactMatch,
				confidence,
				evidenceHash))
			.ToList();
	}
}
