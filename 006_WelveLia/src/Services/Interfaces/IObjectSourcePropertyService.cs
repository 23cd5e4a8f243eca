/*
 * Declares one async call that lists the properties of a DataSetObjectSource for a user, with
 * optional notation element ids that default to null.
 */
using WelveLia.Application.DTOs.DataSets.ObjectSource;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Services.Interfaces;

public interface IObjectSourcePropertyService : IScopedService
{
    Task<IReadOnlyList<ObjectSourcePropertyDto>> GetPropertiesAsync(
        DataSetObjectSource source, UserDto user,
        IReadOnlyCollection<int> notationElementIds = null, CancellationToken cancellationToken = default);
}
