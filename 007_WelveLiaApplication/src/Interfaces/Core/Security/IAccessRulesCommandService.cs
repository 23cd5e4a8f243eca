/*
 * Declares write operations on access rules: create returning the new id, plus update, remove and
 * enable or disable by id. Each of these takes the acting user's name.
 */
using WelveLia.Application.DTOs.ProcessModeling.Security;

namespace WelveLia.Application.Interfaces.Core.Security;

public interface IAccessRulesCommandService
{
    Task<Guid> Create(
        AccessRuleDto accessRuleDto,
        string userName,
        CancellationToken cancellationToken);

    Task Update(
        Guid id,
        AccessRuleDto accessRuleDto,
        string userName,
        CancellationToken cancellationToken);

    Task Remove(
        Guid id,
        string userName,
        CancellationToken cancellationToken);

    Task UpdateStatus(
        Guid id,
        bool enable,
        string userName,
        CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the other members, this one takes neither a rule id nor a user name.
    /// </summary>
    Task EnsureNotifyToUpdateProfiles(
        CancellationToken cancellationToken = default);
}
