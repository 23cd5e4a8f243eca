/*
 * Analytic projection of the map hierarchy. It adds an optional reference name and display value
 * to BaseHierarchy and exposes typed factories that forward to the generic ones.
 */
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Domain.ProcessModeling.Entities.Map.Projections;

public class AnalyticHierarchy : BaseHierarchy
{
    public string? ReferenceName { get; set; }
    public string? ReferenceDisplayValue { get; set; }

    /// <summary>
    /// Builds a one-label root path from mapId, in Draft status.
    /// </summary>
    public static AnalyticHierarchy CreateRoot(
        Guid mapId,
        string title = "",
        byte level = 0,
        string notation = "",
        DateTime createdOn = default,
        string? identifier = null,
        string? notationVariant = null)
    {
        return CreateRoot<AnalyticHierarchy>(mapId, title, level, notation, createdOn, identifier, notationVariant);
    }

    /// <summary>
    /// Forwards to BaseHierarchy.CreateWithParent, so an empty parent path, or one that already
    /// contains mapId, throws.
    /// </summary>
    public static AnalyticHierarchy CreateWithParent(
        Guid mapId,
        LTree parentPath,
        string title = "",
        byte level = 0,
        string notation = "",
        DateTime createdOn = default,
        string? identifier = null,
        string? notationVariant = null)
    {
        return CreateWithParent<AnalyticHierarchy>(mapId, parentPath, title, level, notation, createdOn, identifier, notationVariant);
    }
}
