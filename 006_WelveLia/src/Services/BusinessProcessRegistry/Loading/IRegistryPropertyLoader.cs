using WelveLia.Services.BusinessProcessRegistry.Models;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.BusinessProcessRegistry.Loading;

// MAP-boundary property-value load - returns only stored values per MAP; validity per element
// (applicability + access) is applied by the arrangers, not here.
//
// `templates` must be RegistryTemplateInfo-backed - the concrete working-tree snapshot comes
// pre-loaded (the caller already has it), so the element values loaded here match exactly what the
// assignment flow renders in the element drawer. An interface row without a snapshot is a
// LoadPropertyTemplatesForRegistryAsync bug.
public interface IRegistryPropertyLoader
{
    /// <summary>
    /// mapIds is a HashSet, so duplicate map ids are gone before loading, and treeType picks which
    /// half of the tree is read.
    /// </summary>
    Task<RegistryPropertyValues> LoadAsync(HashSet<Guid> mapIds, TreeType treeType,
        IReadOnlyList<PropertyTemplateInfo> templates, CancellationToken ct = default);
}
