/*
 * Interface for links between an employee row id and external identities, each keyed by a source
 * system and an external id. Its lookups return only confirmed mappings, and a mapping goes
 * through confirm, reject and remove. It also covers email-based auto-matching and deactivating
 * every link of one employee.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Identity;

public interface IEmployeeIdentityService
{
    // Резолвит EmployeeRowId подтверждённого маппинга (sourceSystem, externalId).
    // Used by OCEL builders. Returns null if no confirmed mapping exists.
    Task<string?> ResolveEmployeeRowIdAsync(string sourceSystem, string externalId, CancellationToken cancellationToken);

    /// <summary>
    /// Records the match method and its confidence for the pair. proposedByUserId may be null, and
    /// display name, email and avatar default to null, so callers can leave them out.
    /// </summary>
    Task<EmployeeExternalIdentity> AddOrUpdateAsync(
        string employeeRowId,
        string sourceSystem,
        string externalId,
        IdentityMatchMethod method,
        float confidence,
        Guid? proposedByUserId,
        string? displayName = null,
        string? email = null,
        string? avatarUrl = null,
        CancellationToken cancellationToken = default);

    // Возвращает все identity для сотрудника.
    Task<IReadOnlyList<EmployeeExternalIdentity>> GetAllIdentitiesAsync(string employeeRowId, CancellationToken cancellationToken);

    // Bulk: (sourceSystem, externalId) → employeeRowId только для confirmed-маппингов.
    Task<IReadOnlyDictionary<string, string>> GetConfirmedEmployeeRowIdsAsync(
        string sourceSystem, IReadOnlyCollection<string> externalIds, CancellationToken cancellationToken);

    // То же для нескольких sourceSystem сразу.
    Task<IReadOnlyDictionary<string, string>> GetConfirmedEmployeeRowIdsAsync(
        IReadOnlyCollection<string> sourceSystems, IReadOnlyCollection<string> externalIds, CancellationToken cancellationToken);

    // Авто-маппинг по совпадению email.
    Task<int> AutoMatchByEmailAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Confirm, reject and remove each act on one mapping by Guid, take the acting user's id and
    /// return the mapping entity. Only reject takes an optional reason.
    /// </summary>
    Task<EmployeeExternalIdentity> ConfirmAsync(Guid mappingId, Guid actorUserId, CancellationToken cancellationToken);
    Task<EmployeeExternalIdentity> RejectAsync(Guid mappingId, Guid actorUserId, string? reason, CancellationToken cancellationToken);
    Task<EmployeeExternalIdentity> RemoveAsync(Guid mappingId, Guid actorUserId, CancellationToken cancellationToken);
    /// <summary>
    /// Works by employee row id rather than by mapping id, and returns no entity.
    /// </summary>
    Task DeactivateAllForEmployeeAsync(string employeeRowId, Guid actorUserId, CancellationToken cancellationToken);
}
