/*
 * Declares one async call that returns a MapContextDto for a map, branch and user.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.Interfaces;

public interface IMapContextService
{
    Task<MapContextDto> GetContextAsync(Guid mapId, Guid branchId, UserDto user, CancellationToken cancellationToken = default);
}
