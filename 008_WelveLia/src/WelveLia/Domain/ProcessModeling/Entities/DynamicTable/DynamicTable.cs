/*
 * Obsolete auditable dynamic table with its fields, property type, canvas node and tags.
 * DynamicTableNode holds an optional position and size, and DynamicTableTag groups tables by name.
 */
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Domain.ProcessModeling.Entities.DynamicTable;
[Obsolete("Перешли на DataSets")]
public class DynamicTable : AuditableEntity<Guid>
    , IResource<Guid, Guid>
    , ICachedResource
{
    [Required]
    public string Name { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    public bool IsPublic { get; set; }
    public bool Visible { get; set; } = true;
    /// <summary>
    /// Initialised with default!, so the list is null, not empty, until set or loaded. The same
    /// holds for Tags.
    /// </summary>
    public List<DynamicField> DynamicFields { get; set; } = default!;
    #region Category
    public int PropertyTypeId { get; set; }
    public PropertyType PropertyType { get; set; } = default!;
    #endregion

    public DynamicTableNode TableNode { get; set; }

    public List<DynamicTableTag> Tags { get; set; } = default!;
    #region Временные поля
    /// <summary>
    /// NotMapped, so these values exist only on the in-memory object and are lost when the table is
    /// read back.
    /// </summary>
    [NotMapped]
    public bool IsHierarchical { get; set; }
    [NotMapped]
    public Guid? RightFieldId { get; set; }
    [NotMapped]
    public Guid? LeftFieldId { get; set; }
    [NotMapped]
    public int? ModelRelationshipId { get; set; }
    #endregion
}

public class DynamicTableNode : ICachedResource
{
    [Key]
    public Guid Id { get; set; }
    /// <summary>
    /// All four are nullable, so a node can exist before it has a position or size.
    /// </summary>
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
}


[Obsolete("Перешли на DataSetTag")]
public class DynamicTableTag : ICachedResource
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
    public bool IsRequired { get; set; }
    public List<DynamicTable> Tables { get; set; }
}
