/*
 * Defines the matrix configuration entity: the row, column and cell axes are each set either by a
 * property template id or by a system property kind, and extra properties are attached as child
 * rows that point back to their matrix.
 */
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

public class Matrix : AuditableEntity
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int? RowPropertyTemplateId { get; set; }
    /// <summary>
    /// MatrixAxisValidator reports a Conflict if this and RowPropertyTemplateId are both set; only
    /// the row axis may leave both null.
    /// </summary>
    public SystemPropertyKind? RowSystemProperty { get; set; }
    public int? ColumnPropertyTemplateId { get; set; }
    public SystemPropertyKind? ColumnSystemProperty { get; set; }
    public int? CellPropertyTemplateId { get; set; }
    public SystemPropertyKind? CellSystemProperty { get; set; }

    /// <summary>
    /// Starts as an empty list, so the validator can loop over it without a null check.
    /// </summary>
    public List<MatrixAdditionalProperty> AdditionalProperties { get; set; } = new();
}

public class MatrixAdditionalProperty
{
    public int Id { get; set; }
    public Guid MatrixId { get; set; }
    public Matrix Matrix { get; set; } = null!;
    public int? PropertyTemplateId { get; set; }
    public SystemPropertyKind? SystemProperty { get; set; }
}
