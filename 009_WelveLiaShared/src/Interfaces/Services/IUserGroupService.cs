using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Shared.Operations;

namespace WelveLia.Shared.Interfaces.Services;

/// <summary>
/// Предоставляет методы для управления группами пользователей, включая создание, обновление, удаление и получение информации о группах.
/// </summary>
public interface IUserGroupService<T> where T : IUserGroup
{
    /// <summary>
    /// Получает все группы пользователей.
    /// </summary>
    public Task<IOperationResult<IEnumerable<T>>> GetAllUserGroupsAsync(CancellationToken cToken = default);

    /// <summary>
    /// Получение группы пользователя по идентификатору.
    /// </summary>
    /// <param name="id">Идентификатор группы.</param>
    public Task<IOperationResult<T>> GetUserGroupByIdAsync(int id, CancellationToken cToken = default);

    /// <summary>
    /// Получение групп пользователей по списку идентификаторов.
    /// </summary>
    /// <param name="groupIds">Перечень идентификаторов групп.</param>
    public Task<IOperationResult<IEnumerable<T>>> GetUserGroupByIdsAsync(IEnumerable<int> groupIds,
        CancellationToken cToken = default);

    /// <summary>
    /// Получает имя группы пользователя по её имени.
    /// </summary>
    /// <param name="name">Название группы.</param>
    public Task<IOperationResult<T>> GetUserGroupsByNameAsync(string name, CancellationToken cToken = default);

    /// <summary>
    /// Получение групп пользователей по их именам.
    /// </summary>
    public Task<IOperationResult<IEnumerable<T>>> GetUserGroupsByNamesAsync(IEnumerable<string> groupsNames,
        CancellationToken cToken = default);

    /// <summary>
    /// Получает имя группы пользователя по SidName.
    /// </summary>
    /// <param name="sidName">SidName.</param>
    public Task<IOperationResult<T>> GetUserGroupsBySidNameAsync(string sidName, CancellationToken cToken = default);

    /// <summary>
    /// Создание группы пользователей.
    /// </summary>
    public Task<IOperationResult<T>> CreateUserGroupAsync(T group, CancellationToken cToken = default);

    /// <summary>
    /// Обновление группы пользователей.
    /// </summary>
    /// <param name="id">Идентификатор группы.</param>
    public Task<IOperationResult<T>> UpdateUserGroupAsync(int id, T group, CancellationToken cToken = default);

    /// <summary>
    /// Удаление группы пользователей.
    /// </summary>
    /// <param name="id">Идентификатор группы.</param>
    public Task<IOperationResult<T>> DeleteUserGroupAsync(int id, CancellationToken cToken = default);
}
