/*
 * Declares user and identity operations: ApplicationUser lookups by id or name, facts about the
 * current user, group and role membership, password and refresh-token checks, and bulk updates
 * that report through IOperationResult. GetAllUsers is exposed as an IQueryable so callers can
 * compose filters before the query runs. The current-user members take no user argument, so an
 * implementation has to resolve the caller itself.
 */
using System.Collections;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using WelveLia.Application.DTOs.Common;
using WelveLia.Application.DTOs.Core.Identity; 
using WelveLia.Infrastructure.Identity;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Shared.Models;
using WelveLia.Shared.Operations;

namespace WelveLia.Application.DTOs.Core.Identity;

public interface IUsersService
{
    /// <summary>
    /// Filters composed on this queryable are deferred until it is enumerated.
    /// </summary>
    IQueryable<ApplicationUser> GetAllUsers { get; }
    /// <summary>
    /// Group ids are ints here, whereas GetGroupNamesByListIds takes them as strings.
    /// </summary>
    public Task<List<int>> GetCurrentUserGroupsAsync();
    public Task<ApplicationUser?> GetUserByIdAsync(string userId);
    /// <summary>
    /// Returns an array, while GetUsersByIdsAsync takes the same input and returns a List.
    /// </summary>
    public Task<ApplicationUser[]> GetUserByIdsAsync(IEnumerable<string> userIds, CancellationToken cancellationToken = default);
    public bool IsCurrentUserAdmin();
    public Task<string> GetCurrentUserId();
    /// <summary>
    /// The property is chosen by a string name, so a wrong name is not caught at compile time.
    /// </summary>
    public Task<List<string>> Select(string propertyName, CancellationToken cancellationToken = default);
    public Task<string?> GetUserIdByName(string userName);
    public Task<Dictionary<string, string>> GetUserNamesByIdsDictionary();
    /// <summary>
    /// recordGroups is a single string, not a collection of group ids.
    /// </summary>
    public Task<bool> CheckCurrectUserGroupAuthorization(string recordGroups);

    public Task<Dictionary<int, Dictionary<string, string>>> GetUsersByGroups(IEnumerable<int> groupIds);
    public Task AddNewUserTokenAsync(string userId, string accessToken, string refreshToken);

    /// <summary>
    /// Key holds the outcome flag and Value a list of strings, instead of a dedicated result type.
    /// </summary>
    Task<KeyValuePair<bool, List<string>>> ValidatePassword(string password, CancellationToken cancellationToken = default);
    public Task InvalidatePermissionCacheAsync(string userId, CancellationToken cancellationToken);
    Task<bool> IsRefreshTokenBlockedAsync(string refreshToken, CancellationToken cancellationToken);

    public Task<Dictionary<string, List<string>>> GetUserRolesDictionaryByUserIds(IEnumerable<string> userIds);
    public Task<ApplicationUser?> GetAdminUser();
    public Task<bool> IsUserInAdminRoles(string userId);

    public Task<IEnumerable<string>> GetUserIdsInRoleAdmin();
    /// <summary>
    /// Returns Guid ids, while GetUserIdsInRoleAdmin returns them as strings.
    /// </summary>
    Task<IEnumerable<Guid>> GetUserIdsInRole(string role);
    Task<List<Guid>> GetAnalyticRecipients();

    /// <summary>
    /// Получить список групп из списка id групп.
    /// </summary>
    Task<List<string>> GetGroupNamesByListIds(List<string> group);

    /// <summary>
    /// Истек ли срок пароля.
    /// </summary>
    Task<bool> IsPasswordExpired(ApplicationUser user);

    Task<UserToken?> GetUserTokenByRefreshToken(string refreshToken);
    public string? GetCurrentUserName();

    /// <summary>
    /// Возвращает Id пользователей, разрешенных в рамках переданной политики.
    /// </summary>
    Task<HashSet<string>> GetUserIds(IEnumerable<PolicyFilter> policyFilters, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Получает каталоги для фильтров пользователей
    /// </summary>
    /// <param name="includeAdmin">Включать ли администраторов</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Каталоги пользователей для фильтрации</returns>
    Task<UserFilterCatalogsDto> GetUsersFilterCatalog(bool includeAdmin = false, CancellationToken cancellationToken = default);
    Task<IOperationResult> UpdateUserGroups(string id, List<int> groupsIds);
    Task<IOperationResult> BulkUpdateInactiveFieldForUsersAsync(string[] usersIds, bool inactive, string additionalAuditMessage, CancellationToken cancellationToken = default);
    Task<List<ApplicationUser>> GetUsersByIdsAsync(IEnumerable<string> userIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a bare Task, so a rejected email cannot be reported as a return value.
    /// </summary>
    Task EnsureEmailIsFreeAsync(string? email, string? ownerUserId, CancellationToken cancellationToken);
}
