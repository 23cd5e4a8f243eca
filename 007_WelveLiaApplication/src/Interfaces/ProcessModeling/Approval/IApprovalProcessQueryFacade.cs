using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Approval;

namespace WelveLia.Application.Interfaces.ProcessModeling.Approval;

/// <summary>
/// Фасад для операций запроса (Query) процесса согласования.
/// </summary>
public interface IApprovalProcessQueryFacade
{
    /// <summary>
    /// Получает процесс согласования со списком доступов участвующих в процессе пользователей.
    /// </summary>
    /// <param name="processId">Идентификатор процесса согласования.</param>
    /// <param name="userId">Идентификатор текущего пользователя.</param>
    /// <param name="usersDictionary">Словарь пользователей для фильтрации/позиций участников.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Детальное представление процесса согласования с доступами участников.</returns>
    Task<ApprovalProcessWithAccesesDto> GetApprovalProcessWithAccessAsync(Guid processId, Guid userId, Dictionary<string, UserLiteDto> usersDictionary, CancellationToken cancellationToken);
}
