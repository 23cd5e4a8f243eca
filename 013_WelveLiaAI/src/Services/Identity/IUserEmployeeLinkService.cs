using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Identity.Dto;

namespace WelveLia.AI.Services.Identity;

/// <summary>
/// Links platform users to employee rows. Most changes take an actorUserId separate from userId, so
/// the person acting can differ from the linked user. The self-service claim takes no actor.
/// </summary>
public interface IUserEmployeeLinkService
{
    // Активная привязка пользователя к сотруднику.
    Task<EvvivioUserEmployeeLink?> GetActiveLinkForUserAsync(Guid userId, CancellationToken cancellationToken);

    // Авто-привязка при bootstrap.
    Task<EvvivioUserEmployeeLink?> TryAutoLinkAsync(Guid userId, CancellationToken cancellationToken);

    // Предложить привязку employeeRowId для пользователя.
    Task<EvvivioUserEmployeeLink> ProposeAsync(Guid userId, string employeeRowId, Guid actorUserId, CancellationToken cancellationToken);

    // Self-service claim: пользователь сам выбирает «это я».
    Task<EvvivioUserEmployeeLink> ProposeSelfServiceAsync(Guid userId, string employeeRowId, CancellationToken cancellationToken);

    // Пользователь подтвердил «это я».
    Task<EvvivioUserEmployeeLink> ConfirmAsync(Guid linkId, Guid actorUserId, CancellationToken cancellationToken);

    // Отклонить предложение.
    Task<EvvivioUserEmployeeLink> RejectAsync(Guid linkId, Guid actorUserId, string? reason, CancellationToken cancellationToken);

    // Удалить связь.
    Task<EvvivioUserEmployeeLink> RemoveAsync(Guid linkId, Guid actorUserId, CancellationToken cancellationToken);

    // Страница «Связи»: поиск и фильтры.
    Task<PaginatedResult<UserEmployeeLinkSummary>> ListLinksAsync(ListLinksQuery query, CancellationToken cancellationToken);
    /// <summary>
    /// Totals per link status. This call takes no query, unlike ListLinksAsync.
    /// </summary>
    Task<LinkStatusCounters> GetCountersAsync(CancellationToken cancellationToken);
    Task<UserEmployeeLinkDetail> GetLinkDetailAsync(Guid linkId, CancellationToken cancellationToken);
    /// <summary>
    /// Returns an int count instead of the affected links.
    /// </summary>
    Task<int> DismissSuggestionsForUserAsync(Guid userId, CancellationToken cancellationToken);

    // Привязка, сразу подтверждённая администратором.
    Task<EvvivioUserEmployeeLink> ProposeAsAdminConfirmedAsync(
        Guid userId, string employeeRowId, Guid adminUserId, string reason, CancellationToken cancellationToken);
}
