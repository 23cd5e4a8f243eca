/*
 * Obsolete cell value of a dynamic field at a row index. It can point to a source cell, be pointed
 * to by other cells, and carry structure nodes.
 */
using WelveLia.Domain.Common.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Domain.ProcessModeling.Entities.DynamicTable;

[Obsolete]
public class DynamicCell
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid Id { get; set; }

    #region Category
    public Guid DynamicFieldId { get; set; }
    public DynamicField DynamicField { get; set; }
    #endregion

    public string? Value { get; set; }

    public Guid? SourceCellId { get; set; }
    public DynamicCell? SourceCell { get; set; }
    /// <summary>
    /// Unsigned, so a row index is never negative.
    /// </summary>
    public uint RowIndex {  get; set; }
    public ICollection<DynamicCell>? SourceBindedCells { get; set; }

    public List<StructureNode>? StructureNodes { get; set; } = default!;
}
