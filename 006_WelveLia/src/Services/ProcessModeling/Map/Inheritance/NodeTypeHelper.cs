/*
 * Node-type and emptiness checks used by PoolInheritanceStrategy: road detection defers to
 * MapServiceHelpers, and IsPropertyEmpty decides whether a property state holds anything worth
 * inheriting.
 */
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.Helpers;

namespace WelveLia.Services.ProcessModeling.Map.Inheritance;

internal static class NodeTypeHelper
{
    public static bool IsRoad(string nodeType) =>
        MapServiceHelpers.IsRoad(nodeType);

    /// <summary>
    /// Null counts as empty, and any single non-empty form is enough to make the property
    /// non-empty.
    /// </summary>
    public static bool IsPropertyEmpty(NodePropertyState? prop)
    {
        if (prop == null) return true;

        bool hasValue = !string.IsNullOrEmpty(prop.Value);
        bool hasFiles = prop.FileEntities is { Count: > 0 };
        // An org-structure list counts only if some entry has a selected entity or a business role
        // id, so a list of blank entries is still empty.
        bool hasOrgStruct = prop.OrgStructValues is { Count: > 0 } && prop.OrgStructValues.Any(o =>
            (o.SelectedEntity is { Count: > 0 }) ||
            !string.IsNullOrEmpty(o.SelectedBusinessRoleId));
        bool hasCatalog = prop.CatalogRowValues is { Count: > 0 };

        return !hasValue && !hasFiles && !hasOrgStruct && !hasCatalog;
    }
}
