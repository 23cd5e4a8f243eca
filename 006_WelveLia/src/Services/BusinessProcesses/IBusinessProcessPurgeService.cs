/*
 * Contract for purging one business process by ID for an acting user, returning a bool.
 */
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.BusinessProcesses;

public interface IBusinessProcessPurgeService
{
    Task<bool> PurgeAsync(Guid businessProcessId, UserDto actor, CancellationToken cancellationToken);
}
