/*
 * Column definition of a data set: a required name, alias and data type string, key, uniqueness
 * and requirement flags, display order, an optional default and allowed values, and links to the
 * relationships where it takes part.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.DataSets;

public class DataSetField
{
    [Key]
    public Guid Id { get; set; }

    [Required]
    public string Name { get; set; } = default!;

    [Required]
    public string Alias { get; set; } = default!;

    [Required]
    public string DataType { get; set; } = default!;

    public bool IsPrimaryKey { get; set; }

    public Guid DataSetId { get; set; }
    public DataSet DataSet { get; set; } = default!;
    public bool IsPartOfCompositePrimaryKey { get; set; }

    public bool IsRequired { get; set; }
    public bool IsUnique { get; set; }
    public int DisplayOrder { get; set; }
    public string? DefaultValue { get; set; }

    public bool IsMain { get; set; }
    public bool IsForeignKey { get; set; }

    public bool IsPartOfCompositeForeignKey { get; set; }

    public bool IsTemplateField { get; set; }

    /// <summary>
    /// These start as empty lists, so code can add to them without a null check.
    /// </summary>
    public List<DataSetRelationship> ParentRelationships { get; set; } = new();
    public List<DataSetRelationship> ChildRelationships { get; set; } = new();

    public List<string>? AllowedValues { get; set; }

    public Guid? DatasetIdForCompositeForeignKey { get; set; }
    
    public Guid? FieldIdForCompositeForeignKey { get; set; }

    /// <summary>
    /// Nullable and uninitialised, unlike the two relationship lists above, which start empty.
    /// </summary>
    public List<DataSetRelationship>? RelationDatasetParentFieldRelationships { get; set; }
    public List<DataSetRelationship>? RelationDatasetChildFieldRelationships { get; set; }

    public string? OldDynamicFieldName { get; set; }
}
