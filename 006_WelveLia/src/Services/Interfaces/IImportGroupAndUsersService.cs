/*
 * Declares import of directory groups and users, either one at a time by connector id or in
 * batches by connector DTO. Every result pairs a TypeOperationResult with an operation result that
 * holds the group DTO or the application user.
 */
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.DTOs.Core.Identity.UserGroup;
using WelveLia.Infrastructure.Identity;
using WelveLia.SerializationTypes;
using WelveLia.Shared.Operations;

namespace WelveLia.Services.Interfaces;

public interface IImportGroupAndUsersService
{
    Task<(IActiveDirectoryData group, (TypeOperationResult, IOperationResult<UserGroupDto>))>
        ImportOneGroupAsync(ActiveDirectoryGroupData group, int userConnectorId, CancellationToken cToken = default);

    /// <summary>
    /// Batch results are keyed by the input directory item, so each result can be matched back to
    /// its source entry.
    /// </summary>
    Task<Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<UserGroupDto>)>>
        ImportGroupsAsync(IEnumerable<ActiveDirectoryGroupData> groups, AbstractUserConnectorDTO userConnector,
            CancellationToken cancelToken = default);

    Task<(IActiveDirectoryData user, (TypeOperationResult, IOperationResult<ApplicationUser>))>
        ImportOneUserAsync(ActiveDirectoryUserData user, int userConnectorId, CancellationToken cToken = default);

    /// <summary>
    /// Only the user batch has an isAuth flag, which is false by default.
    /// </summary>
    Task<Dictionary<IActiveDirectoryData, (TypeOperationResult, IOperationResult<ApplicationUser>)>>
        ImportUsersAsync(IEnumerable<ActiveDirectoryUserData> users, AbstractUserConnectorDTO userConnector, bool isAuth = false,
            CancellationToken cancelToken = default);
}
