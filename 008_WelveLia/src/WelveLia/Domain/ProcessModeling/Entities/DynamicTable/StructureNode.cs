/*
 * Tree node tied to one dynamic cell; a null ParentId marks a top node, and Children holds the
 * nodes below.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.DynamicTable;

public class StructureNode
{
    [Key]
    public Guid Id { get; set; }
    [Required]
    public Guid DynamicCellId { get; set; }
    public DynamicCell DynamicCell { get; set; } = default!;
    public List<StructureNode>? Children { get; set; }
    public Guid? ParentId { get; set; }
    public StructureNode? Parent { get; set; }
}
