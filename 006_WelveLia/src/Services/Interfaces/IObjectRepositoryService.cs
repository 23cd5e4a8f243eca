/*
 * Declares object repository queries for a user: the sources of a map, a text search with a
 * per-source limit, paged rows of one data set, and a row existence check by key.
 */
using WelveLia.Application.DTOs.DataSets.ObjectSource;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.Interfaces;

public interface IObjectRepositoryService : IScopedService
{
    Task<IReadOnlyList<ObjectRepositorySourceDto>> GetSourcesForMapAsync(Guid mapId, UserDto user, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ObjectRepositorySearchGroupDto>> SearchAsync(Guid mapId, UserDto user, string searchText, int limitPerSource, CancellationToken cancellationToken = default);
    Task<ObjectRepositoryRowsDto> GetRowsAsync(Guid dataSetId, UserDto user, string searchText, int pageNumber, int pageSize, CancellationToken cancellationToken = default);
    /// <summary>
    /// The existence check takes no UserDto, unlike the other three calls.
    /// </summary>
    Task<bool> RowExistsAsync(Guid dataSetId, string rowKey, CancellationToken cancellationToken = default);
}
