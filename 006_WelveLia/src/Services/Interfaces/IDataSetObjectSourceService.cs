/*
 * Declares async operations on a data set's object source: reading its configuration and property
 * mapping, saving the configuration and counting its usages, each taking a UserDto. Listing the
 * available notation elements takes neither a data set nor a user.
 */
using WelveLia.Application.DTOs.DataSets.ObjectSource;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.Interfaces;

public interface IDataSetObjectSourceService : IScopedService
{
    Task<ObjectSourceConfigurationDto> GetConfigurationAsync(Guid dataSetId, UserDto user, CancellationToken cancellationToken = default);
    /// <summary>
    /// notationElementIds defaults to null, so callers may leave it out.
    /// </summary>
    Task<ObjectSourcePropertyMappingDto> GetPropertyMappingAsync(Guid dataSetId, UserDto user, IReadOnlyCollection<int> notationElementIds = null, CancellationToken cancellationToken = default);
    Task SaveConfigurationAsync(Guid dataSetId, SaveObjectSourceDto configuration, UserDto user, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AvailableNotationDto>> GetAvailableNotationElementsAsync(CancellationToken cancellationToken = default);
    Task<ObjectSourceUsageCountDto> GetUsageCountAsync(Guid dataSetId, UserDto user, CancellationToken cancellationToken = default);
}
