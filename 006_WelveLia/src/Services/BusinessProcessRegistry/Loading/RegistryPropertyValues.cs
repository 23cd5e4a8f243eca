using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Services.ProcessModeling.Map;

namespace WelveLia.Services.BusinessProcessRegistry.Loading;

/// <summary>
/// Stored property values per node, the node metadata, and the map read states they were read from.
/// </summary>
public sealed record RegistryPropertyValues(
    Dictionary<Guid, List<PropertyStateBase>> Values,
    Dictionary<Guid, RegistryNodeMeta> NodeMeta)
{
    public IReadOnlyDictionary<(Guid MapId, Guid BranchId), MapReadState> Maps { get; init; }
        = new Dictionary<(Guid MapId, Guid BranchId), MapReadState>();
}
