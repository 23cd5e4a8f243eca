namespace WelveLia.Projections.Models;

using System;

/// <summary>
/// Projection representation of a Product Link edge.
/// </summary>
public sealed class ProductLinkEdge
{
    /// <summary>
    /// Surrogate unique key in the projection store.
    /// </summary>
    public Guid Id { get; protected set; } = Guid.NewGuid();

    /// <summary>
    /// The Product Map that contains the link element.
    /// </summary>
    public Guid ParentMapId { get; set; }

    /// <summary>
    /// The Process Map being referenced by the product element.
    /// </summary>
    public Guid ChildMapId { get; set; }

    /// <summary>
    /// Branch of projection state.
    /// </summary>
    public Guid BranchId { get; set; }

    /// <summary>
    /// Timestamp for sorting.
    /// </summary>
    public DateTimeOffset LastUpdatedAt { get; set; }

    /// <summary>
    /// Soft-delete marker for when the link element or Product map itself was deleted.
    /// </summary>
    public bool IsDeleted { get; set; }
}
