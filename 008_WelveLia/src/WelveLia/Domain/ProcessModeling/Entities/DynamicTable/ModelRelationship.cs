/*
 * Link between a left and a right dynamic field, with a relationship type and optional bound
 * fields.
 */
using WelveLia.Domain.ProcessModeling.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Domain.ProcessModeling.Entities.DynamicTable;

public class ModelRelationship
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    /// <summary>
    /// Both field keys are non-nullable Guids, so every relationship names two fields.
    /// </summary>
    public Guid LeftFieldId { get; set; }
    public DynamicField LeftField { get; set; } = default!;

    public Guid RightFieldId { get; set; }
    public DynamicField RightField { get; set; } = default!;

    public ModelRelationshipType ModelRelationshipType { get; set; }

    public List<DynamicField>? BindedFields { get; set; }
}
