using WelveLia.Domain.ProcessModeling.Aggregates;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Projections.Models.Properties;

/// <summary>
/// Property-value snapshot for a single node or transform inside a published
/// process version. Swap-in replacement for <see cref="AnalyticEffectivePropertyValue"/>
/// at product time — the Product viewer reads only from these tables and does
/// not touch the analytic per-branch data.
///
/// Rows are generated from the AnalyticEffectivePropertyValue set by the
/// product materializer when a run is deployed as a product. Cascade edges
/// (add-on properties) are pruned to only those traversed during that run.
/// </summary>
public class ProductPropertyValue
{
    /// <summary>
    /// Unlike ProductObjectInstanceSnapshot, Id has no initializer. By EF Core convention, a Guid
    /// key left empty is generated when the entity is added.
    /// </summary>
    public Guid Id { get; set; }
    public Guid MapId { get; set; }
    public int PublishedVersionNumber { get; set; }
    public Guid ElementId { get; set; }
    public PropertyElementType ElementType { get; set; }

    /// <summary>
    /// Effective local property state for the element in the source analytic run.
    /// This is element-local; inherited values are resolved when Product is materialized.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public List<PropertyStateBase> Properties { get; set; } = new();
    public DateTimeOffset LastEvaluatedAt { get; set; }
    public string? SourceInfo { get; set; }
}
