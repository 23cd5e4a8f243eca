using WelveLia.Common.Interfaces;

namespace WelveLia.Services.Interfaces;

/// <summary>
/// Resolves the object instances placed on a map/branch to their current object-source data.
/// </summary>
public interface IObjectSourcePropertyResolver : IScopedService
{
    /// <summary>
    /// Same signature as IObjectInstanceValueProvider.GetAsync, but this one resolves against
    /// current source data.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, Services.ProcessModeling.Map.ObjectSource.ObjectInstanceResolution>> ResolveAsync(
        Guid mapId, Guid branchId, IReadOnlyCollection<Guid> nodeIds, CancellationToken cancellationToken = default);
}
