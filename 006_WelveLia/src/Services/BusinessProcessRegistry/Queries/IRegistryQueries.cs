using WelveLia.Shared.Enums;

namespace WelveLia.Services.BusinessProcessRegistry.Queries;

/// <summary>
/// Every method takes a collection of ids, so callers batch lookups instead of querying per
/// element.
/// </summary>
public interface IRegistryQueries
{
    // template interfaces bound to any of the maps and restricted to the tree half + not deleted.
    Task<IReadOnlyList<RegistryTemplateInfo>> LoadPropertyTemplatesForRegistryAsync(
        IReadOnlyCollection<Guid> mapIds, TreeType treeType, CancellationToken ct);

    // Process-type props among the tree nodes in mapIds - resolved to linked MAP types.
    Task<IReadOnlyList<RegistryProcessLinkInfo>> LoadProcessLinksAsync(
        IReadOnlyCollection<Guid> referencedMapIds, TreeType treeType, CancellationToken ct);

    // element -> applicable template IDs for an arbitrary set of element scopes
    Task<Dictionary<RegistryElementScope, HashSet<int>>> LoadBoundTemplatesByElementAsync(
        IReadOnlyCollection<RegistryElementScope> scopes, CancellationToken ct);

    // OrgStructure hierarchy details for element filtering - clarifies which hierarchy and level the value belongs to.
    Task<IReadOnlyList<RegistryHierarchyInfo>> LoadHierarchiesByMapIdsAsync(
        IReadOnlyCollection<Guid> mapIds, TreeType treeType, CancellationToken ct);

    // version analog - the version's source branch is excluded, so its own number has to be resolved once for the set
    Task<Dictionary<Guid, int>> LoadVersionNumbersBySourceBranchAsync(
        IReadOnlyCollection<Guid> branchIds, CancellationToken ct);

    /// <summary>
    /// The result has the same shape that LoadVersionInheritanceTemplateIdsAsync takes as
    /// versionByMapId: map id to version number.
    /// </summary>
    Task<Dictionary<Guid, int>> LoadLatestPublishedVersionsAsync(IReadOnlyCollection<Guid> mapIds, CancellationToken ct);

    // template IDs stored on HAS_TEMPLATE relations with VersionInheritanceDirection = Outgoing, per version branch ID
    Task<Dictionary<Guid, HashSet<int>>> LoadVersionInheritanceTemplateIdsAsync(
        IReadOnlyDictionary<Guid, int> versionByMapId, CancellationToken ct);

    // sequential per map: BuisnessProcess JOIN ObjectProperty JOIN ObjectPropertyValue, latest non-deleted prop, latest non-deleted value.
    Task<Dictionary<Guid, Dictionary<string, HashSet<int>>>> LoadPublishedTemplateBindingsAsync(
        IReadOnlyCollection<Guid> mapIds, CancellationToken ct);
}
