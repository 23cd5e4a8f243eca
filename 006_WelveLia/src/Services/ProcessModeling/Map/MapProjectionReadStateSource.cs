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
}
