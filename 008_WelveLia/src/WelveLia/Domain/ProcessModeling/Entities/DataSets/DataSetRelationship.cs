/*
 * Link between a parent and a child data set, with a relationship type and the field lists on each
 * side. An optional third relation data set carries its own parent and child field lists.
 */
using WelveLia.Domain.ProcessModeling.Enums;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.DataSets;

public class DataSetRelationship
{
    [Key]
    public Guid Id { get; set; }

    public Guid ParentDataSetId { get; set; }
    public DataSet ParentDataSet { get; set; } = default!;

    public Guid ChildDataSetId { get; set; }
    public DataSet ChildDataSet { get; set; } = default!;

    /// <summary>
    /// These are nullable, unlike ParentFields and ChildFields, which start empty.
    /// </summary>
    public Guid? RelationDatasetId { get; set; }
    public List<DataSetField>? RelationDatasetParentFields { get; set; }
    public List<DataSetField>? RelationDatasetChildFields { get; set; }
    public DataSet? RelationDataSet { get; set; }

    public ModelRelationshipType RelationshipType { get; set; }

    public List<DataSetField> ParentFields { get; set; } = new();
    public List<DataSetField> ChildFields { get; set; } = new();
}
