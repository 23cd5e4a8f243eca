/*
 * Loads the ProcessStepRef list of one process map, looked up by the map's id.
 */
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery;

public interface IDiscoveryDataProvider
{
    Task<IReadOnlyList<ProcessStepRef>> LoadMapStepsAsync(Guid mapId, CancellationToken cancellationToken = default);
}
