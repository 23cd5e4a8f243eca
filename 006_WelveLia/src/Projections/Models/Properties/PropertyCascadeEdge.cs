namespace WelveLia.Projections.Models.Properties;

/// <summary>
/// Directed edge in the property-symbol graph: a symbol value in FromElement
/// maps to a new property on ToElement when that transition is traversed
/// during trace evaluation.
///
/// Example: a tank has H=80 (L9). The outbound pipe has an add-on transition
/// "Pmin" that computes Pmin=8-H → pipe gets Pmin=-72 (L5).
/// Edge: FromElementId=tankId, FromPropertyKey="Pmin", ToElementId=pipeId, ToPropertyKey="Pmin".
///
/// ToPropertyKey is always a <see cref="PropertyTypes.Platform.PlatformPropertyKeys"/> constant
/// (or brand which is always on every element). Inbound symbol outputs land on platform properties so every
/// downstream consumer — solver, renderer, Product viewer — treats symbol-computed
/// values identically to XML/SSM layer values.
/// </summary>
public class PropertyCascadeEdge
{
    /// <summary>
    /// Left empty at construction, so EF Core's Guid key convention assigns it on Add.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>Element that owns the symbol value (the "from" side of the edge).</summary>
    public Guid FromElementId { get; set; }
    /// <summary>Symbol name on FromElement (e.g. "Pmin", "H").</summary>
    public string FromPropertyKey { get; set; } = string.Empty;

    /// <summary>Element that owns the cascaded property (the "to" side of the edge).</summary>
    public Guid ToElementId { get; set; }
    /// <summary>Platform property key on ToElement (e.g. PlatformPropertyKeys.Pressure).</summary>
    public string ToPropertyKey { get; set; } = string.Empty;

    /// <summary>
    /// Edges are scoped by map and branch, while product rows are scoped by PublishedVersionNumber
    /// instead of a branch.
    /// </summary>
    public Guid MapId { get; set; }
    public Guid BranchId { get; set; }

    /// <summary>
    /// Never set here, so it must be assigned by whoever creates or updates the edge.
    /// </summary>
    public DateTimeOffset LastUpdatedAt { get; set; }
}
