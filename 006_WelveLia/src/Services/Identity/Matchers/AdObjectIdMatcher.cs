/*
 * Finds employee candidates for an identity user by matching the user's ObjectId against the
 * AdObjectId property of employees. FindCandidatesAsync loads the user through UserManager and
 * asks IEmployeePropertyReader for employees holding that value. Each returned row id becomes a
 * MatchCandidate carrying the configured confidence, with a hash of the ObjectId as evidence.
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
/// C2.5a (T0a): ищет Employee.RecId по
/// совпадению AspNetUsers.ObjectId с
/// property AdObjectId у Employee. Первый
/// уровень в tier-каскаде.
/// </summary>
public sealed class AdObjectIdMatcher : IUserEmployeeMatcher
{
	private readonly UserManager<ApplicationUser> userManager;
	private readonly IEmployeePropertyReader propertyReader;
	private readonly IOptions<IdentityResolutionOptions> options;
	private readonly ILogger<AdObjectIdMatcher> logger;

	public AdObjectIdMatcher(
		UserManager<ApplicationUser> userManager,
		IEmployeePropertyReader propertyReader,
		IOptions<IdentityResolutionOptions> options,
		ILogger<AdObjectIdMatcher> logger)
	{
		this.userManager = userManager;
		this.propertyReader = propertyReader;
		this.options = options;
		this.logger = logger;
	}

	public int TierOrder => 0;

	public string TierName => "T0a:AdObjectIdMatch";

	public async Task<IReadOnlyList<MatchCandidate>> FindCandidatesAsync(
		Guid userId,
		CancellationToken cancellationToken)
	{
		var user = await userManager.FindByIdAsync(userId.ToString(null, System.Globalization.CultureInfo.InvariantCulture));
		// A missing user or a blank ObjectId returns an empty list before any property lookup, and
		// nothing is logged.
		if (user is null || string.IsNullOrWhiteSpace(user.ObjectId))
		{
			return Array.Empty<MatchCandidate>();
		}

		var employeeRowIds = await propertyReader.FindEmployeesByPropertyAsync(
			"AdObjectId", user.ObjectId, cancellationToken);

		if (employeeRowIds.Count == 0)
		{
			// Only the hash of the ObjectId goes to the log, never its raw value.
			logger.LogDebug(
				"{TierName}: для пользователя {UserId} не найдено Employee с AdObjectId={ObjectIdHash}",
				TierName,
				userId,
				IdentityEvidenceHasher.Hash(user.ObjectId));
			return Array.Empty<MatchCandidate>();
		}

		// Every candidate from this tier gets the same confidence, read from options on each call
		// and narrowed to float.
		var confidence = (float)this.options.Value.AdObjectIdConfidence;
		var evidenceHash = IdentityEvidenceHasher.Hash(user.ObjectId);

		// If several employees share the same AdObjectId, each one yields its own candidate, and
		// nothing here chooses between them.
		return employeeRowIds
			.Select(rowId => new MatchCandidate(
				rowId,
				IdentityMatchMethod.AdObjectIdMatch,
				confidence,
				evidenceHash))
			.ToList();
	}
}
