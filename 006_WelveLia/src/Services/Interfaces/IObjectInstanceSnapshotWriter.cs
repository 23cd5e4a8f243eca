using WelveLia.Common.Interfaces;
using WelveLia.Services.ProcessModeling.Map.ObjectSource;

namespace WelveLia.Services.Interfaces;

/// <summary>
/// Persists the resolved object-source values for a published map version.
/// </summary>
public interface IObjectInstanceSnapshotWriter : IScopedService
{
    /// <summary>
    /// Takes the branch the published version came from. Results are keyed by Guid.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, ObjectInstanceResolution>> WriteAsync(
        Guid mapId, int publishedVersionNumber, Guid sourceBranchId, CancellationToken cancellationToken = default);
}
