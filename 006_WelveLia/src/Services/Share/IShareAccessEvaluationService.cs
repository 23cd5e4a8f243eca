/*
 * Answers questions about access through shares, given a recipient (sharedTo), an AccessRole, a
 * resource type and string entity ids. It covers one entity, many entities or many users, and can
 * return roles and shared-entity info.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Share;

namespace WelveLia.Services.Share;

public interface IShareAccessEvaluationService : IScopedService
{
    Task<bool> HasSameShare(
        string sharedTo,
        AccessRole role,
        AccessRuleResourceType resourceType,
        string entityId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<string>> FilterSharedEntityIds(
        string sharedTo,
        AccessRole role,
        AccessRuleResourceType resourceType,
        string[] entityIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no role, unlike the filter methods; the AccessRole values come back in a string-keyed
    /// dictionary.
    /// </summary>
    Task<Dictionary<string, AccessRole>> GetShareAccessRoles(
        string sharedTo,
        AccessRuleResourceType resourceType,
        string[] entityIds,
        CancellationToken cancellationToken = default);

    Task<Dictionary<string, SharedEntityInfoDto>> GetSharedEntityInfos(
        AccessRuleResourceType resourceType,
        string entityId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes minRole, a minimum role, rather than the exact role argument of the other methods.
    /// </summary>
    Task<SharedEntityInfoDto> SearchSharedEntityInfo(
        string sharedTo,
        AccessRuleResourceType resourceType,
        AccessRole minRole,
        string entityId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reverses the question to many user ids against one entity; the HashSet result holds no
    /// duplicate ids.
    /// </summary>
    Task<HashSet<string>> FilterAccessibleUserIds(
        string[] sharedToUserIds,
        AccessRole role,
        AccessRuleResourceType resourceType,
        string entityId,
        CancellationToken cancellationToken = default);
}
