/*
 * Answers identity questions about application users and changes a few user records, using ASP.NET
 * Core Identity's UserManager and RoleManager plus the EF database context. HasPermissionAsync
 * serves a per-user permission list from the cache and builds it on a miss through
 * GetPermissionsAsync, which reads "permission" role claims. InvalidatePermissionCacheAsync
 * removes that same cache entry. Members named "current user" resolve the user from the HTTP
 * context identity, and group membership is read from user claims through UserClaimsHelper.
 * UserTokens rows record issued access and refresh token pairs, and password policy values are
 * read as strings from the settings service and parsed on every call.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs.Common;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.SerializationTypes;
using WelveLia.Services.Audit;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Shared;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Interfaces;
using WelveLia.Shared.Models;
using WelveLia.Shared.Operations;
using WelveLia.UserAuth;
using CollectionExtensions = WelveLia.Shared.Extensions.CollectionExtensions;

namespace WelveLia.Infrastructure.Identity;

public class UsersService : IUsersService
{
	private readonly PSDatabaseContext dbContext;

	private readonly UserManager<ApplicationUser> userManager;

	private readonly RoleManager<ApplicationRole> roleManager;

	private readonly IHttpContextAccessor httpContextAccessor;

	private readonly ICacheService _cache;
	private readonly ISettingsService _settingsService;
	private readonly ICacheKeyService _cacheKeys;
	private readonly IStringLocalizer<SharedResource> _localizer;
	private readonly ISecurityAuditService securityAuditService;
	private readonly ILogger<UsersService> logger;

	private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);

	/// <summary>
	/// Uses the same "permission" key as HasPermissionAsync. Without this removal, permission
	/// checks keep answering from the cached list after a user's roles or role claims change.
	/// </summary>
	public Task InvalidatePermissionCacheAsync(string userId, CancellationToken cancellationToken)
	{
		return _cache.RemoveAsync(_cacheKeys.GetCacheKey("permission", userId), cancellationToken);
	}

	/// <summary>
	/// Throws UnauthorizedException for an unknown id instead of returning an empty list. Roles are
	/// matched by name, and each role then costs one RoleClaims query. Distinct merges grants
	/// shared between roles: if role A grants "x" and "y" and role B grants "y", the result is
	/// ["x","y"].
	/// </summary>
	public async Task<List<string>> GetPermissionsAsync(string userId, CancellationToken cancellationToken = default)
	{
		var user = await userManager.FindByIdAsync(userId);
		if (user == null)
		{
			throw new UnauthorizedException("Authentication Failed.");
		}

		var userRoles = await userManager.GetRolesAsync(user);
		var permissions = new List<string>();

		// Get permissions from all user roles
		var roles = await roleManager.Roles
			.Where(r => userRoles.Contains(r.Name))
			.ToListAsync(cancellationToken);

		foreach (var role in roles)
		{
            var rolePermissions = await dbContext.RoleClaims
			    .Where(rc => rc.RoleId == role.Id && rc.ClaimType == "permission")
			    .Select(rc => rc.ClaimValue)
			    .ToListAsync(cancellationToken);

            permissions.AddRange(rolePermissions);
		}

		return permissions.Distinct().ToList();
	}

	/// <summary>
	/// On a cache miss GetOrCreateAsync calls GetPermissionsAsync, so an unknown user throws here
	/// rather than getting false. A null cached list counts as no permission. The match is an
	/// exact, case-sensitive string Contains.
	/// </summary>
	public async Task<bool> HasPermissionAsync(string userId, string permission, CancellationToken cancellationToken)
	{
		var permissions = await _cache.GetOrCreateAsync(_cacheKeys.GetCacheKey("permission", userId),
			() => GetPermissionsAsync(userId, cancellationToken), cancellationToken: cancellationToken);

		return permissions?.Contains(permission) ?? false;
	}

	public UsersService(PSDatabaseContext dbContext, UserManager<ApplicationUser> userManager,
		RoleManager<ApplicationRole> roleManager,
		IHttpContextAccessor httpContextAccessor, ICacheService cache, ISettingsService settingsService,
		ICacheKeyService cacheKeys, IStringLocalizer<SharedResource> localizer
		, ISecurityAuditService securityAuditService, ILogger<UsersService> logger)
	{
		this.dbContext = dbContext;
		this.userManager = userManager;
		this.roleManager = roleManager;
		this.httpContextAccessor = httpContextAccessor;
		_cache = cache;
		_settingsService = settingsService;
		_cacheKeys = cacheKeys;
		_localizer = localizer;
		this.securityAuditService = securityAuditService;
		this.logger = logger;
	}

	/// <summary>
	/// Finds the user by the identity name of the HTTP request, then reads the group ids stored in
	/// that user's claims.
	/// </summary>
	public async Task<List<int>> GetCurrentUserGroupsAsync()
	{
		var user = await userManager.FindByNameAsync(this.httpContextAccessor.HttpContext.User.Identity.Name);

		var userClaimsHelper = new UserClaimsHelper(userManager, user);

		var groups = await userClaimsHelper.GetGroupsClaim();

		return groups;
	}

	public async Task<ApplicationUser> GetUserByIdAsync(string userId)
	{
		var user = await userManager.FindByIdAsync(userId);
		return user;
	}

	/// <summary>
	/// The Contains filter runs as one database query. Ids with no matching user are simply left
	/// out of the array.
	/// </summary>
	public async Task<ApplicationUser[]> GetUserByIdsAsync(IEnumerable<string> userIds,
		CancellationToken cancellationToken)
	{
		var user = await userManager.Users.Where(u => userIds.Contains(u.Id)).ToArrayAsync(cancellationToken);
		return user;
	}

	public bool IsCurrentUserAdmin()
	{
		return this.httpContextAccessor.HttpContext.User.IsAdmin();
	}

	public async Task<string> GetCurrentUserId()
	{
		var userId = await GetUserIdByName(this.httpContextAccessor.HttpContext.User.Identity.Name);

		return userId;
	}

	/// <summary>
	/// Falls back to returning the input name when the lookup finds no user or throws; the
	/// exception is logged, not rethrown. A caller can therefore get "bob" back instead of an id.
	/// Null or empty input is returned unchanged.
	/// </summary>
	public async Task<string> GetUserIdByName(string userName)
	{
		if (string.IsNullOrEmpty(userName))
		{
			return userName;
		}

		IdentityUser user = null;
		try
		{
			user = await userManager.FindByNameAsync(userName);
		}
		catch (Exception exception)
		{
			logger.LogError(exception, "An error occured while retrieving user data from database");
		}

		return user != null ? user.Id : userName;
	}

	/// <summary>
	/// Loads every user into memory as a map from id to user name.
	/// </summary>
	public async Task<Dictionary<string, string>> GetUserNamesByIdsDictionary()
	{
		var userIdNameDictionary = await userManager.Users
			.ToDictionaryAsync(k => k.Id, v => v.UserName);

		return userIdNameDictionary;
	}


	/// <summary>
	/// Checks run in order: admins always pass, then a record with no groups is open to everyone.
	/// Otherwise the comma-separated ids are parsed and access needs at least one overlap with the
	/// current user's groups. For example, "3,7" with user groups [7] gives true, and with [] gives
	/// false. A piece that is not an integer, such as the empty piece in "3,,7", makes int.Parse
	/// throw.
	/// </summary>
	public async Task<bool> CheckCurrectUserGroupAuthorization(string recordGroups)
	{
		var noGroupAssigned = string.IsNullOrEmpty(recordGroups);

		if (this.httpContextAccessor.HttpContext.User.IsAdmin())
		{
			return true;
		}

		if (noGroupAssigned)
		{
			return true;
		}

		var recordGroupsList = recordGroups.Split(",")
			.Select(s => int.Parse(s))
			.ToList();

		var haveGroups = recordGroupsList.Count > 0;

		if (haveGroups)
		{
			var userGroupsIds = await GetCurrentUserGroupsAsync();

			if (recordGroupsList.Intersect(userGroupsIds)
			    .Count() > 0)
			{
				return true;
			}

			return false;
		}

		// Don't have any user group.
		return true;
	}

	/// <summary>
	/// Each requested group gets an empty map first, so groups with no members still appear in the
	/// result. Every user is then loaded and that user's group claims are read one user at a time.
	/// Only groups that were requested are filled, as user id to user name.
	/// </summary>
	public async Task<Dictionary<int, Dictionary<string, string>>> GetUsersByGroups(IEnumerable<int> groupIds)
	{
		var resultDictionary = new Dictionary<int, Dictionary<string, string>>();


		foreach (var groupId in groupIds)
		{
			resultDictionary[groupId] =
				new Dictionary<string, string>(); // Initialize empty dictionary for each group id
		}

		var users = await userManager.Users.ToArrayAsync();

		foreach (var user in users)
		{
			var userClaimsHelper = new UserClaimsHelper(userManager, user);

			var groups = await userClaimsHelper.GetGroupsClaim();

			foreach (var groupID in groups.Where(w => resultDictionary.ContainsKey(w)))
			{
				resultDictionary[groupID][user.Id] = user.UserName;
			}
		}

		return resultDictionary;
	}

	/// <summary>
	/// Blocks every still-unblocked token row for the user, then adds the new row. A single
	/// SaveChangesAsync persists both, so only the newest pair stays unblocked.
	/// </summary>
	public async Task AddNewUserTokenAsync(string userId, string accessToken, string refreshToken)
	{
		var allOldTokens = await dbContext.UserTokens
			.Where(w => w.UserId == userId && !w.IsBlocked)
			.ToArrayAsync();

		foreach (var token in allOldTokens)
		{
			token.IsBlocked = true;
			dbContext.Update(token);
		}

		var NewToken = new UserToken()
		{
			UserId = userId,
			EntryDate = DateTime.UtcNow,
			AccessToken = accessToken,
			RefreshToken = refreshToken
		};

		dbContext.Add(NewToken);
		await dbContext.SaveChangesAsync();
	}

	/// <summary>
	/// A refresh token with no stored row counts as blocked. Only a stored, unblocked row returns
	/// false.
	/// </summary>
	public async Task<bool> IsRefreshTokenBlockedAsync(string refreshToken, CancellationToken cancellationToken)
	{
		var refreshTokenRow = await dbContext.UserTokens.FirstOrDefaultAsync(x => x.RefreshToken == refreshToken, cancellationToken: cancellationToken);

		if (refreshTokenRow == null)
		{
			return true;
		}

		if (refreshTokenRow.IsBlocked)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Makes one GetRolesAsync call per found user. Ids that match no user get no key in the
	/// dictionary.
	/// </summary>
	public async Task<Dictionary<string, List<string>>> GetUserRolesDictionaryByUserIds(IEnumerable<string> userIds)
	{
		var userRolesDictionary = new Dictionary<string, List<string>>();

		var users = await userManager.Users.Where(w => userIds.Contains(w.Id))
			.ToArrayAsync();

		foreach (var user in users)
		{
			userRolesDictionary[user.Id] = (await userManager.GetRolesAsync(user)).ToList();
		}

		return userRolesDictionary;
	}

	public async Task<ApplicationUser> GetAdminUser()
	{
		var adminUser = await userManager.FindByNameAsync("admin");
		return adminUser;
	}

	/// <summary>
	/// Returns true when the user holds either the "Admin" or the "AdminInfoSec" role name.
	/// </summary>
	public async Task<bool> IsUserInAdminRoles(string userId)
	{
		var user = await userManager.FindByIdAsync(userId);
		var roles = await userManager.GetRolesAsync(user);
		return roles.Contains("Admin") || roles.Contains("AdminInfoSec");
	}

	public async Task<IEnumerable<string>> GetUserIdsInRoleAdmin()
	{
		var users = await userManager.GetUsersInRoleAsync("Admin");
		return users.Select(x => x.Id);
	}

	/// <summary>
	/// Guid.Parse throws if any user id in the role is not a GUID string.
	/// </summary>
	public async Task<IEnumerable<Guid>?> GetUserIdsInRole(string role)
	{
		var users = await userManager.GetUsersInRoleAsync(role);
		return users.Select(x => Guid.Parse(x.Id));
	}

	/// <summary>
	/// Union removes a user who is both an admin and an analyst, so each id appears once.
	/// </summary>
	public async Task<List<Guid>> GetAnalyticRecipients()
	{
		var admins = await GetUserIdsInRole("Admin");
		var analistUsers = await GetUserIdsInRole("Analyst");
		return admins.Union(analistUsers).ToList();
	}


	/// <summary>
	/// PasswordLifetime is a number of days, and zero or less turns expiry off. With a lifetime of
	/// 90 and a last change 100 days ago, the password is expired. A user with no last-change claim
	/// never expires. A non-numeric setting makes int.Parse throw.
	/// </summary>
	public async Task<bool> IsPasswordExpired(ApplicationUser user)
	{
		var passwordPolicySettings = await _settingsService.GetPasswordPolicySettings();
		var passwordLifetime = int.Parse(passwordPolicySettings.Setting["PasswordLifetime"].Value);

		if (passwordLifetime > 0)
		{
			var userClaimsHelper = new UserClaimsHelper(userManager, user);
			var lastPasswordChangeDate = await userClaimsHelper.GetLastPasswordChangeDateClaim();

			return lastPasswordChangeDate.HasValue &&
			       lastPasswordChangeDate.Value.AddDays(passwordLifetime) < DateTime.UtcNow;
		}

		return false;
	}

	public async Task<UserToken> GetUserTokenByRefreshToken(string refreshToken)
	{
		var userToken = await dbContext.UserTokens.FirstOrDefaultAsync(x => x.RefreshToken == refreshToken);
		return userToken;
	}

	/// <summary>
	/// Builds the expression x =&gt; x.&lt;propertyName&gt; so the database provider runs the
	/// projection. Expression.Property throws if ApplicationUser has no such property.
	/// Expression.Lambda throws if that property is not a string.
	/// </summary>
	public Task<List<string>> Select(string propertyName, CancellationToken cancellationToken = default)
	{
		var parameter = Expression.Parameter(typeof(ApplicationUser), "x");
		var property = Expression.Property(parameter, propertyName);
		var lambda = Expression.Lambda<Func<ApplicationUser, string>>(property, parameter);

		return this.userManager.Users.Select(lambda).ToListAsync(cancellationToken);
	}

	/// <summary>
	/// All five policy settings are parsed before any check runs. Each failed rule adds its own
	/// localized message, so the list reports every failure at once, and isValid is false exactly
	/// when the list is not empty. The non-alphanumeric check uses Unicode char.IsLetterOrDigit,
	/// but the lowercase, uppercase and digit checks accept only ASCII. So "é" counts as
	/// alphanumeric but not as lowercase. For example, "abc" with a required length of 8 and a
	/// required digit yields two errors.
	/// </summary>
	public async Task<KeyValuePair<bool, List<string>>> ValidatePassword(string password, CancellationToken cancellationToken = default)
	{
		var passwordPolicySettings = await _settingsService.GetPasswordPolicySettings(cancellationToken);
		var requiredLength = int.Parse(passwordPolicySettings.Setting["RequiredLength"].Value);
		var requireNonAlphanumeric = bool.Parse(passwordPolicySettings.Setting["RequireNonAlphanumeric"].Value);
		var requireLowercase = bool.Parse(passwordPolicySettings.Setting["RequireLowercase"].Value);
		var requireUppercase = bool.Parse(passwordPolicySettings.Setting["RequireUppercase"].Value);
		var requireDigit = bool.Parse(passwordPolicySettings.Setting["RequireDigit"].Value);

		var isValid = true;
		var errors = new List<string>();

		if (password.Length < requiredLength)
		{
			isValid = false;
			errors.Add(_localizer["Passwords must be at least {0} characters.", requiredLength]);
		}

		if (requireNonAlphanumeric)
		{
			if (password.All(char.IsLetterOrDigit))
			{
				isValid = false;
				errors.Add(_localizer["Passwords must have at least one non alphanumeric character."]);
			}
		}

		if (requireLowercase)
		{
			if (!password.Any(char.IsAsciiLetterLower))
			{
				isValid = false;
				errors.Add(_localizer["Passwords must have at least one lowercase ('a'-'z')."]);
			}
		}

		if (requireUppercase)
		{
			if (!password.Any(char.IsAsciiLetterUpper))
			{
				isValid = false;
				errors.Add(_localizer["Passwords must have at least one uppercase ('A'-'Z')."]);
			}
		}

		if (requireDigit)
		{
			if (!password.Any(char.IsAsciiDigit))
			{
				isValid = false;
				errors.Add(_localizer["Passwords must have at least one digit ('0'-'9')."]);
			}
		}

		return KeyValuePair.Create(isValid, errors);
	}

	public string GetCurrentUserName()
	{
		return this.httpContextAccessor.HttpContext.User.Identity?.Name;
	}

	/// <summary>
	/// Users and groups are not filtered. Roles drop "Admin" by name unless includeAdmin is true.
	/// Group ids become strings so all three lists share IdTitleDto&lt;string&gt;.
	/// </summary>
	public async Task<UserFilterCatalogsDto> GetUsersFilterCatalog(bool includeAdmin = false,
		CancellationToken cancellationToken = default)
	{
		var users = await dbContext.Users.Select(
			p => new IdTitleDto<string>(p.Id, p.UserName)
		).ToArrayAsync(cancellationToken);

		// Get all groups
		var groups = await dbContext.Groups.Select(p => new IdTitleDto<string>(p.Id.ToString(), p.Name))
			.ToArrayAsync(cancellationToken);

		var roles = dbContext.Roles.AsQueryable();

		if (!includeAdmin)
		{
			roles = roles.Where(p => p.Name != "Admin");
		}

		// Get all roles
		var allRoles = await roles.Select(p => new IdTitleDto<string>(p.Id, p.Name))
			.ToArrayAsync(cancellationToken);

		return new UserFilterCatalogsDto(users, groups, allRoles);
	}

	/// <summary>
	/// Returns the union of the user ids matched by each filter, and the HashSet removes ids
	/// matched more than once. An empty filter list gives an empty set. A filter type other than
	/// Role, Group or User throws NotSupportedException.
	/// </summary>
	public async Task<HashSet<string>> GetUserIds(IEnumerable<PolicyFilter> policyFilters,
		CancellationToken cancellationToken = default)
	{
		var applicationUsers = new HashSet<string>();

		foreach (var policyFilter in policyFilters)
		{
			switch (policyFilter.Type)
			{
				case PolicyFilterType.Role:
					var userIdsInRoles =
						await ApplyOperatorHelper.ApplyUserRolesOperator(policyFilter, this.dbContext,
							cancellationToken);
					applicationUsers.AddRange(userIdsInRoles);
					break;

				case PolicyFilterType.Group:
					var userIdsInGroups =
						await ApplyOperatorHelper.ApplyUserGroupsOperator(policyFilter, this.dbContext,
							cancellationToken);
					applicationUsers.AddRange(userIdsInGroups);
					break;

				case PolicyFilterType.User:
					var userIds =
						await ApplyOperatorHelper.ApplyUsersOperator(policyFilter, this.dbContext,
							cancellationToken);
					applicationUsers.AddRange(userIds);
					break;

				default:
					throw new NotSupportedException(
						$"Filter type {policyFilter.Type} is not supported in the current implementation.");
			}
		}

		return applicationUsers;
	}

	/// <summary>
	/// Returns NotFound for an unknown id. Otherwise the groups claim is written through
	/// UserClaimsHelper.UpdateGroupsClaim.
	/// </summary>
	public async Task<IOperationResult> UpdateUserGroups(string id, List<int> groupsIds)
	{
		var user = await userManager.Users.FirstOrDefaultAsync(u => u.Id == id);

		if (user == null)
		{
			return OperationResult.NotFound();
		}

		var userClaimsHelper = new UserClaimsHelper(this.userManager, user);

		await userClaimsHelper.UpdateGroupsClaim(groupsIds);

		return OperationResult.Success();
	}

	/// <summary>
	/// Each requested id without a user is logged as a warning. The call returns NotFound only when
	/// no requested user exists at all. Found users are updated and saved one at a time, and a
	/// failed update throws into the catch below, which returns an error result. Users saved before
	/// the failure keep their new value.
	/// </summary>
	public async Task<IOperationResult> BulkUpdateInactiveFieldForUsersAsync(string[] usersIds, bool inactive,
		string additionalAuditMessage, CancellationToken cancellationToken = default)
	{
		try
		{
			var users = await userManager.Users.Where(x => usersIds.Distinct().Contains(x.Id)).ToListAsync(cancellationToken);
			// Lists the requested ids that matched no loaded user. An id repeated in the input
			// appears here as many times.
			var ids = usersIds.Where(id => !users.Select(u => u.Id).Contains(id)).ToList();
			if (ids.Any())
			{
				foreach (var id in ids)
				{
					await securityAuditService.LogWarning(new SecurityLogArguments<SecurityLoggableAction>()
					{
						Action = SecurityLoggableAction.UserEdited,
						ActionResult = AuditOperationResult.Failed,
						Resource = "UserViewModel",
						ResourceId = id,
						Message = "User not found"
					}, cancellationToken);
				}

				if (users.Count == 0)
				{
					return OperationResult.NotFound(_localizer["NotFound"].ToString());
				}
			}

			foreach (var user in users)
			{
				user.Inactive = inactive;
				var updateResult = await userManager.UpdateAsync(user);
				if (!updateResult.Succeeded)
				{
					throw new InvalidOperationException(string.Join(", ", updateResult.Errors.Select(err => err.Description)));
				}
			}

			// The audit ResourceId lists every requested id, including ids that matched no user.
			var foundIds = string.Join(", ", usersIds);
			var changedUsernames = string.Join(", ", users.Select(x => x.UserName));
			var selectedStringValues = new[]
			{
				$"User(s) {changedUsernames} deactivated.",
				additionalAuditMessage
			};
			var message = string.Join(' ', selectedStringValues);
			await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
			{
				Action = SecurityLoggableAction.UserEdited,
				ActionResult = AuditOperationResult.Success,
				Resource = "UserViewModel",
				ResourceId = foundIds,
				Message = message,
				CurrentValue = new { Inactive = inactive }
			}, cancellationToken);
			return OperationResult.Success();
		}
		catch (Exception e)
		{
			logger.LogError(e, "An error occured while updating users");
			return OperationResult.Error<string>(e);
		}
	}


	public Task<List<ApplicationUser>> GetUsersByIdsAsync(IEnumerable<string> userIds,
		CancellationToken cancellationToken = default)
	{
		// Distinct keeps repeated ids out of the database IN list. The query itself runs when the
		// returned task is awaited.
		var uids = userIds.Distinct();
		return userManager.Users.Where(x => uids.Contains(x.Id))
			.ToListAsync(cancellationToken);
	}

	/// <summary>
	/// Empty input is skipped without a check. Comparing normalized emails makes addresses that
	/// differ only in case collide. Excluding ownerUserId lets a user keep their own address
	/// without a conflict. A match throws ConflictException.
	/// </summary>
	public async Task EnsureEmailIsFreeAsync(string email, string ownerUserId, CancellationToken cancellationToken)
	{
		if (string.IsNullOrEmpty(email))
		{
			return;
		}

		var normalizedEmail = userManager.NormalizeEmail(email);
		var query = userManager.Users
			.Where(user => user.NormalizedEmail == normalizedEmail);

		if (!string.IsNullOrEmpty(ownerUserId))
		{
			query = query.Where(user => user.Id != ownerUserId);
		}

		var exists = await query.AnyAsync(cancellationToken);
		if (exists)
		{
			throw new ConflictException(_localizer["Email {0} is already taken.", email]);
		}
	}

	public async Task<List<string>> GetGroupNamesByListIds(List<string> group)
	{
		// Loads all groups keyed by their id as a string. Ids with no group pass through
		// unchanged: ["1","99"] with group 1 named "Ops" gives ["Ops","99"].
		var allGroups = await this.dbContext.Groups.ToDictionaryAsync(k => k.Id.ToString(), v => v.Name);
		return @group.Select(item => !allGroups.ContainsKey(item) ? item : allGroups[item]).ToList();
	}

	/// <summary>
	/// Returns the query without running it, so callers can add filters before it goes to the
	/// database.
	/// </summary>
	public IQueryable<ApplicationUser> GetAllUsers => userManager.Users;
    }
