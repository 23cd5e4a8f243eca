namespace WelveLia.Projections.Models;

using System;

/// <summary>
/// Projection representation of a Reference edge.
/// </summary>
public class MapReferenceEdge
{
    public Guid Id { get; set; }
    public Guid ParentMapId { get; set; }
    /// <summary>
    /// Same shape as MapLinkEdge, except the target map is named ReferencedMapId instead of
    /// ChildMapId.
    /// </summary>
    public Guid ReferencedMapId { get; set; }
    public Guid BranchId { get; set; }
    public DateTimeOffset LastUpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
}
