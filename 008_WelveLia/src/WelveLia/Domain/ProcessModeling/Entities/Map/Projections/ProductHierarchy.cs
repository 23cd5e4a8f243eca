/*
 * Product projection of the map hierarchy with no fields of its own. It exposes typed factories
 * that forward to BaseHierarchy's generic ones.
 */
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Domain.ProcessModeling.Entities.Map.Projections;

public class ProductHierarchy : BaseHierarchy
{
    /// <summary>
    /// New roots get a one-label path and start as Draft.
    /// </summary>
    public static ProductHierarchy CreateRoot(
        Guid mapId,
        string title = "",
        byte level = 0,
        string notation = "",
        DateTime createdOn = default, string? identifier = null,
        string? notationVariant = null)
    {
        return CreateRoot<ProductHierarchy>(mapId, title, level, notation, createdOn, identifier, notationVariant);
    }

    /// <summary>
    /// Inherits the base checks: an empty parent path, or one that already holds mapId, throws.
    /// </summary>
    public static ProductHierarchy CreateWithParent(
        Guid mapId,
        LTree parentPath,
        string title = "",
        byte level = 0,
        string notation = "",
        DateTime createdOn = default,
        string? identifier = null,
        string? notationVariant = null)
    {
        return CreateWithParent<ProductHierarchy>(mapId, parentPath, title, level, notation, createdOn, identifier, notationVariant);
    }
}
