using WelveLia.Domain.ProcessModeling.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Projections.Models.Properties;

/// <summary>
/// An architectural snapshot of an ObjectInstance when generating a product.
/// Decouples the runtime ObjectInstance from the published Product so that
/// historical runs and the Product viewer do not blow up when the underlying
/// instance is deleted or its property schema drifts. Stored as one row per
/// instance with a JSONB-serialized list of property values in template order.
/// </summary>
public class ProductObjectInstanceSnapshot
{
    /// <summary>
    /// The key defaults to a new Guid, so a snapshot has its Id before it is saved, and every row
    /// gets a distinct key unless one is assigned.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MapId { get; set; }
    public int PublishedVersionNumber { get; set; }

    /// <summary>The TransformObject node this instance belongs to.</summary>
    public Guid NodeId { get; set; }

    /// <summary>The ObjectInstance's own Id in PSDatabaseContext.</summary>
    public Guid DataSetId { get; set; }

    /// <summary>Display name of the instance (denormalized so the viewer has it without a DB hit).</summary>
    public string Name { get; set; }

    /// <summary>
    /// The ObjectInstance's origin row key(s) captured at design time. JSON
    /// array, same shape as ObjectInstance.RuleValues. Restored into the
    /// instance row when the product is deployed / installed elsewhere.
    /// </summary>
    public string RowKey { get; set; } = string.Empty;

    /// <summary>
    /// Flagged when the runtime instance and the design-time instance differ
    /// in RuleValues coverage. Surfaced to viewer so stale rows can be repaired.
    /// </summary>
    public bool IsRowMissing { get; set; }

    /// <summary>JSONB list of property values, in design-time template order.</summary>
    [Column(TypeName = "jsonb")]
    public List<ProductObjectInstancePropertyValue> PropertyValues { get; set; } = new();
    /// <summary>
    /// No default is set here, so this stays default(DateTimeOffset) unless the creator assigns it.
    /// </summary>
    public DateTimeOffset SnapshotCreatedAt { get; set; }
}

/// <summary>
/// One entry in the JSONB PropertyValues list. It has no key of its own and is stored only inside
/// its parent snapshot row.
/// </summary>
public class ProductObjectInstancePropertyValue
{
    public int PropertyTemplateId { get; set; }
    public string? Value { get; set; }
    /// <summary>
    /// A null Value is kept alongside its State, so read the two together.
    /// </summary>
    public ObjectInstanceValueState State { get; set; }
}
