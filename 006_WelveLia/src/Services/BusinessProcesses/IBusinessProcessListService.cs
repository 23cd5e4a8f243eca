/*
 * Scoped contract that lists the active business process items for a user.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.BusinessProcesses;

public interface IBusinessProcessListService : IScopedService
{
    Task<IReadOnlyList<BusinessProcessListItemDto>> GetActiveAsync(UserDto user, CancellationToken cancellationToken);
}
