/*
 * Reads and writes claims for one fixed user through ASP.NET Core Identity's UserManager, storing
 * flags as bool text, Active Directory values as plain strings, group ids as a comma-joined list
 * and the last password change as round-trip date text. The Add methods always append a new claim.
 * The Update methods go through UpdateUserClaimByType, which adds, replaces or removes the first
 * claim of a type. The Get methods read and parse that first claim. Every call fetches the user's
 * claims from the store again, so nothing is cached between calls.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using WelveLia.Infrastructure.Identity;

public sealed class UserClaimsHelper
{
	public const string GROUPS_TYPE = "Groups";
	public const string PASSWORD_CHANGE_REQUIRED_TYPE = "PasswordChangeRequired";
	public const string ACTIVE_DIRECTORY_AUTH_TYPE = "ActiveDirectoryAuthentication";
	private const string ACTIVE_DIRECTORY_GROUP_HIERARCHY_TYPE = "ActiveDirectoryGroupHierarchy";
	private const string ACTIVE_DIRECTORY_DISTINGUISHED_NAME_TYPE = "ActiveDirectoryDistinguishedName";
	private const string ACTIVE_DIRECTORY_SAM_ACCOUNT_NAME = "ActiveDirectorySAMAccountName";
	private const string LAST_PASSWORD_CHANGE_DATE_TYPE = "LastPasswordChange";
	private readonly UserManager<ApplicationUser> _userManager;
	private readonly ApplicationUser _user;

	public UserClaimsHelper(UserManager<ApplicationUser> userManager, ApplicationUser user)
	{
		_userManager = userManager;
		_user = user;
	}

	/// <summary>
	/// Nothing checks for an existing claim, so calling an Add method after one of that type exists
	/// leaves two claims, and Get and Update only ever see the first of them.
	/// </summary>
	public Task<IdentityResult> AddPassChangeRequiredClaim(bool value)
	{
		return _userManager.AddClaimAsync(_user, new Claim(PASSWORD_CHANGE_REQUIRED_TYPE, value.ToString()));
	}

	public Task<IdentityResult> AddGroupsClaim(IEnumerable<int> value)
	{
		// Groups 3 and 7 are stored as "3,7", while an empty sequence is stored as an empty
		// string.
		return _userManager.AddClaimAsync(_user, new Claim(GROUPS_TYPE, string.Join(",", value)));
	}

	public Task<IdentityResult> AddActiveDirectoryAuthClaim(bool value)
	{
		return _userManager.AddClaimAsync(_user, new Claim(ACTIVE_DIRECTORY_AUTH_TYPE, value.ToString()));
	}

	public Task<IdentityResult> AddActiveDirectoryGroupHierarchyClaim(string value)
	{
		return _userManager.AddClaimAsync(_user, new Claim(ACTIVE_DIRECTORY_GROUP_HIERARCHY_TYPE, value));
	}

	public Task<IdentityResult> AddActiveDirectoryDistinguishedNameClaim(string value)
	{
		return _userManager.AddClaimAsync(_user, new Claim(ACTIVE_DIRECTORY_DISTINGUISHED_NAME_TYPE, value));
	}

	public Task<IdentityResult> AddActiveDirectorySAmAccountNameClaim(string value)
	{
		return _userManager.AddClaimAsync(_user, new Claim(ACTIVE_DIRECTORY_SAM_ACCOUNT_NAME, value));
	}

	public Task UpdatePassChangeRequiredClaim(bool newValue)
	{
		return UpdateUserClaimByType(PASSWORD_CHANGE_REQUIRED_TYPE, newValue.ToString());
	}

	public Task UpdateActiveDirectoryAuthClaim(bool newValue)
	{
		return UpdateUserClaimByType(ACTIVE_DIRECTORY_AUTH_TYPE, newValue.ToString());
	}

	public Task UpdateActiveDirectoryGroupHierarchyClaim(string newValue)
	{
		return UpdateUserClaimByType(ACTIVE_DIRECTORY_GROUP_HIERARCHY_TYPE, newValue);
	}

	public Task UpdateActiveDirectoryDistinguishedNameClaim(string newValue)
	{
		return UpdateUserClaimByType(ACTIVE_DIRECTORY_DISTINGUISHED_NAME_TYPE, newValue);
	}

	public Task UpdateActiveDirectorySAmAccountNameClaim(string newValue)
	{
		return UpdateUserClaimByType(ACTIVE_DIRECTORY_SAM_ACCOUNT_NAME, newValue);
	}

	public Task UpdateLastPasswordChangeDateClaim(DateTime? newValue)
	{
		// A null date passes null on, which removes an existing claim and adds nothing when there
		// is none.
		return UpdateUserClaimByType(
			LAST_PASSWORD_CHANGE_DATE_TYPE,
			newValue.HasValue ? newValue.Value.ToString("O") : null
		);
	}

	/// <summary>
	/// A present claim with a different value is removed when the new value is null or empty, and
	/// replaced otherwise. An absent claim is added for any non-null value, including an empty
	/// string. An equal value, or null with no claim present, changes nothing.
	/// </summary>
	private async Task UpdateUserClaimByType(string type, string? newValue)
	{
		var claims = await _userManager.GetClaimsAsync(_user);
		var claim = claims?.FirstOrDefault(f => f.Type == type);
		if (claim != null && claim.Value != newValue)
		{
			if (string.IsNullOrEmpty(newValue))
			{
				// remove claim
				await _userManager.RemoveClaimAsync(_user, claim);
			}
			else
			{
				// update claim
				await _userManager.ReplaceClaimAsync(_user, claim, new Claim(type, newValue));
			}
		}
		else if (claim == null && newValue != null)
		{
			// add claim
			await _userManager.AddClaimAsync(_user, new Claim(type, newValue));
		}
	}

	public async Task UpdateGroupsClaim(List<int> newValue)
	{
		// An empty or null list removes the claim directly, because sending an empty string to
		// UpdateUserClaimByType would add a claim with an empty value when none exists.
		if (newValue != null && newValue.Count > 0)
		{
			await UpdateUserClaimByType(GROUPS_TYPE, string.Join(",", newValue));
		}
		else
		{
			var claims = await _userManager.GetClaimsAsync(_user);
			var claim = claims?.FirstOrDefault(f => f.Type == GROUPS_TYPE);
			if (claim != null)
			{
				await _userManager.RemoveClaimAsync(_user, claim);
			}
		}
	}

	public Task<bool> GetPassChangeRequiredClaim()
	{
		return GetBoolUserClaimByType(PASSWORD_CHANGE_REQUIRED_TYPE);
	}

	public Task<bool> GetActiveDirectoryAuthClaim()
	{
		return GetBoolUserClaimByType(ACTIVE_DIRECTORY_AUTH_TYPE);
	}

	public Task<string?> GetActiveDirectoryGroupHierarchyClaim()
	{
		return GetStringValueFromClaimsByType(ACTIVE_DIRECTORY_GROUP_HIERARCHY_TYPE);
	}

	public Task<string?> GetActiveDirectoryDistinguishedNameClaim()
	{
		return GetStringValueFromClaimsByType(ACTIVE_DIRECTORY_DISTINGUISHED_NAME_TYPE);
	}

	public Task<string?> GetActiveDirectorySAmAccountNameClaim()
	{
		return GetStringValueFromClaimsByType(ACTIVE_DIRECTORY_SAM_ACCOUNT_NAME);
	}

	private async Task<string?> GetStringValueFromClaimsByType(string type)
	{
		var claims = await _userManager.GetClaimsAsync(_user);
		var claim = claims?.FirstOrDefault(f => f.Type == type);
		return claim?.Value;
	}

	private async Task<bool> GetBoolUserClaimByType(string type)
	{
		var claims = await _userManager.GetClaimsAsync(_user);
		var claim = claims?.FirstOrDefault(f => f.Type == type);
		// A missing claim reads as false; bool.Parse accepts the "True" and "False" written by
		// bool.ToString and throws FormatException on any other text.
		return claim != null && bool.Parse(claim.Value);
	}

	public async Task<List<int>> GetGroupsClaim()
	{
		var groups = new List<int>();
		// A null user yields an empty list here, while the other getters pass the user to the
		// manager without any check.
		if (this._user != null)
		{
			var claims = await _userManager.GetClaimsAsync(_user);
			var claim = claims?.FirstOrDefault(f => f.Type == GROUPS_TYPE);
			if (claim != null && !string.IsNullOrEmpty(claim.Value))
				groups.AddRange(claim.Value.Split(",").Select(s => int.Parse(s)));
		}

		return groups;
	}

	public async Task<DateTime?> GetLastPasswordChangeDateClaim()
	{
		var claims = await _userManager.GetClaimsAsync(_user);
		var claim = claims?.FirstOrDefault(f => f.Type == LAST_PASSWORD_CHANGE_DATE_TYPE);
		// A missing claim gives null; the parsed text is converted to UTC, so a value written from
		// a UTC date comes back as UTC.
		return claim == null ? null : DateTime.Parse(claim.Value).ToUniversalTime();
	}
}
