using WelveLia.Application.Identity.Models;

namespace WelveLia.Application.Identity;

/// <summary>
/// Чтение пользователей для целей, отличных от аутентификации.
/// </summary>
/// <remarks>
/// Основа слоя разрешения акторов Ixdetro-Identity.
/// </remarks>
public interface IUserDirectoryReader
{
    /// <summary>
    /// Размер выборки при исчерпывающем обходе пользователей, определяемом потребителем.
    /// </summary>
    public const int DefaultSearchLimit = 200;

    /// <summary>
    /// Пользователь по Row ID.
    /// </summary>
    /// <param name="userId">Идентификатор записи пользователя.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Сводка пользователя либо <see langword="null"/>, если запись не найдена.</returns>
    Task<EvvivioUserSummary?> GetUserAsync(Guid userId, CancellationToken cancellationToken);

    /// <summary>
    /// Пользователи по Row ID.
    /// </summary>
    /// <param name="userIds">Идентификаторы записей пользователей.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Row ID пользователя и его сводка; не найденные записи в ответ не попадают.</returns>
    Task<IReadOnlyDictionary<Guid, EvvivioUserSummary>> GetUsersBatchAsync(
        IReadOnlyCollection<Guid> userIds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Типовое поиск кандидатов разрешения по подстроке естественного ключа и отображаемому имени.
    /// </summary>
    /// <param name="term">Подстрока для поиска; без учета регистра.</param>
    /// <param name="limit">Максимальное количество обрабатываемых кандидатов.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Row ID найденных пользователей; отказавшие записи не возвращаются.</returns>
    Task<IReadOnlyList<Guid>> SearchUserIdsAsync(
        string term,
        int limit,
        CancellationToken cancellationToken);
}
