using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Shared.Operations;

namespace WelveLia.Shared.Interfaces.Services;

/// <summary>
/// Users are keyed by string ids and groups by int ids.
/// </summary>
public interface IUserGroupRelationshipsService
{
    /// <summary>
    /// Добавить/Обновить Ассоциации пользователя с группами.
    /// </summary>
    /// <param name="userId">Идентификатор пользователя.</param>
    /// <param name="groupIds">Массив Идентификаторов групп.</param>
    public Task<IOperationResult> AddOrUpdateGroupToUserAsync(string userId, int[] groupIds);

    /// <summary>
    /// Удалить все Ассоциации пользователя.
    /// </summary>
    /// <param name="userId">Идентификатор пользователя.</param>
    public Task<IOperationResult> DeleteAllGroupsToUserAsync(string userId);

    /// <summary>
    /// Метод удаления групп у пользователей
    /// </summary>
    /// <param name="userIds">Перечень идентификаторов пользователей, у которых будут удалены все группы</param>
    /// <param name="cancellationToken">Токен отмены</param>
    public Task BulkDeleteGroupsForUsersAsync(string[] userIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Получить перечень названий групп пользователя
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <returns>Перечень названий групп</returns>
    public Task<IList<string>> GetUserGroupNames(string userId);

    public Task<List<int>> GetUserGroupsIdsAsync(string userId);

    /// <summary>
    /// This takes arrays of user and group ids and returns an operation result.
    /// BulkDeleteGroupsForUsersAsync returns a bare Task, so its failures surface only as a faulted
    /// task or exception.
    /// </summary>
    public Task<IOperationResult> BulkChangeUsersGroupsAsync(string[] usersIds, int[] groupsIds,
        CancellationToken cancellationToken = default);
}
