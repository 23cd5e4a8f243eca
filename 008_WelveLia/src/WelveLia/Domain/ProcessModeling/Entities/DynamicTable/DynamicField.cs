/*
 * Obsolete column of a dynamic table: name, alias, an optional base type, cells, query templates,
 * ordering, key, uniqueness and visibility flags, and the model relationships it takes part in on
 * either side or as a bound field.
 */
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Domain.ProcessModeling.Entities.DynamicTable;

[Obsolete("Перешли на DataSetFields")]
public class DynamicField : ICachedResource
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid Id { get; set; }

    #region Основные поля
    [Required]
    public string Name { get; set; } = default!;
    [Required]
    public string Alias { get; set; } = default!;

    public string Description { get; set; } = string.Empty;

    public int? BaseTypeId { get; set; }
    public BaseType? BaseType { get; set; }

    public Guid DynamicTableId { get; set; }
    public DynamicTable DynamicTable { get; set; } = default!;

    public List<DynamicCell>? Cells { get; set; }
    public List<QueryTemplate>? QueryTemplates { get; set; }
    /// <summary>
    /// Starts as an empty list, unlike QueryTemplates and Cells, which stay null until set or
    /// loaded.
    /// </summary>
    public List<QueryTemplate> AdditionalQueryTemplates { get; set; } = new List<QueryTemplate>();
    #endregion

    public int SortOrder { get; set; }
    public bool IsKey { get; set; }
    public bool IsMain { get; set; }
    /// <summary>
    /// Visible by default; the other flags default to false.
    /// </summary>
    public bool Visible { get; set; } = true;
    public int Priority { get; set; }
    public bool IsRequired { get; set; }
    public bool IsUnique {  get; set; }

    /// <summary>
    /// Each of these relationship lists stays null until it is set or loaded.
    /// </summary>
    public List<ModelRelationship>? RelationsPKey { get; set; }
    public List<ModelRelationship>? RelationsFKey { get; set; }
    public List<ModelRelationship>? BindedRelations { get; set; }
    public List<string>? AllowedValues { get; set; }
}
