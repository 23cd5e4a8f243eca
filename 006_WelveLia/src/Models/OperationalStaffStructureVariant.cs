/*
 * Describes a named variant as a set of datasets to create, each with typed fields and required or
 * primary-key flags, plus relationships between them. The collections have no initializers, so
 * they stay null unless set.
 */
namespace WelveLia.Models;

public class OperationalStaffStructureVariant
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public ICollection<DatasetCreationRequest> DatasetsToCreate { get; set; }
    public ICollection<RelationshipCreationRequest> RelationshipsToCreate { get; set; }
}

public class DatasetCreationRequest
{
    public string Name { get; set; }

    public List<FieldCreationRequest> Fields { get; set; }
}

public class FieldCreationRequest
{
    public string Name { get; set; }
    public string DataType { get; set; }
    public bool IsRequired { get; set; }
    public bool IsPrimaryKey { get; set; }
}

public class RelationshipCreationRequest
{
    /// <summary>
    /// Datasets are referenced by name strings, not by Id.
    /// </summary>
    public string SourceDatasetName { get; set; }
    public string TargetDatasetName { get; set; }
    public string RelationshipType { get; set; }
}
