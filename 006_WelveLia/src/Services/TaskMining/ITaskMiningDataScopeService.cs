/*
 * Returns, for a UserDto, a read-only set of department strings, asynchronously.
 */
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.TaskMining;

public interface ITaskMiningDataScopeService
{
    Task<IReadOnlySet<string>> GetAllowedDepartmentsAsync(
        UserDto user,
        CancellationToken cancellationToken);
}
