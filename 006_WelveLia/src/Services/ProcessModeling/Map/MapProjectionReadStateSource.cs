using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Implements IMapProjectionReadStateSource, taking the database context and hot layer store as
/// constructor parameters.
/// </summary>
public sealed class MapProjectionReadStateSource(
    PSDatabaseContext db,
    IHotLayerStore hotLayerStore) : IMapProjectionReadStateSource
{
    // No aggregate row here stores the computed-version columns, so no key is ready: each takes the full Apply path.
    public Task<IReadOnlyDictionary<(Guid MapId, Guid BranchId), MapReadState>> LoadReadyAsync(
        IReadOnlyCollection<(Guid MapId, Guid BranchId)> keys, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyDictionary<(Guid MapId, Guid BranchId), MapReadState>>(new Dictionary<(Guid MapId, Guid BranchId), MapReadState>());
}
