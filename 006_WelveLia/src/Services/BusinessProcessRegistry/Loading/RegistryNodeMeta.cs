// FileName: RegistryLoadModels.cs
namespace WelveLia.Services.BusinessProcessRegistry.Loading;

/// <summary>
/// Per-node metadata needed to resolve a column's access.
/// </summary>
public sealed record RegistryNodeMeta(
    Guid NodeId,
    Guid MapId,
    Guid BranchId,
    string NodeType);
