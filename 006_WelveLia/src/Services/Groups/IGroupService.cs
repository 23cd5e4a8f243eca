/*
 * Scoped contract that lists user groups with their IDs and exports the list as bytes.
 */
using WelveLia.ViewModels.UserGroup;
using WelveLia.Common.Interfaces;

namespace WelveLia.Services.Groups;

public interface IGroupService : IScopedService
{
    Task<IReadOnlyCollection<UserGroupWithIdViewModel>> GetList(CancellationToken cancellationToken = default);

    Task<byte[]> ExportList(CancellationToken cancellationToken = default);
}
