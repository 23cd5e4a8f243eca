using WelveLia.Common.Interfaces;

namespace WelveLia.Services.Interfaces;

/// <summary>
/// The read path for object-instance attributes, exposing per object instance its resolved property values.
/// </summary>
public interface IObjectInstanceValueProvider : IScopedService
{
    /// <summary>
    /// Limited to the given node ids. Results are keyed by Guid, as in the resolver.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, Services.ProcessModeling.Map.ObjectSource.ObjectInstanceResolution>> GetAsync(
        Guid mapId, Guid branchId, IReadOnlyCollection<Guid> nodeIds, CancellationToken cancellationToken = default);
}
