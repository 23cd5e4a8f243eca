namespace WelveLia.Projections.Models;

using System;

/// <summary>
/// Projection representation of a Link edge.
/// </summary>
public class MapLinkEdge
{
    /// <summary>
    /// Unlike ProductLinkEdge, this class leaves Id at Guid.Empty until it is assigned.
    /// </summary>
    public Guid Id { get; set; }
    public Guid ParentMapId { get; set; }
    public Guid ChildMapId { get; set; }
    public Guid BranchId { get; set; }
    public DateTimeOffset LastUpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
}
