/*
 * Declares one command that updates the status of the approval process with the given id for a
 * user. The token has a default.
 */
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Application.Interfaces.ProcessModeling.Approval;

public interface IApprovalProcessCommandFacade
{
    Task UpdateApprovalProcessStatusAsync(
        Guid processId,
        UserDto user,
        CancellationToken cancellationToken = default);
}
