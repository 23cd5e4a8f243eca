/*
 * Input for linking a parent data set to a child one through matching field lists on each side,
 * with a relationship type.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Models.Requests.DataSet.Create;

public class CreateRelationshipRequest
{
    [Required]
    public List<DataSetFieldCreateModelRequest> ParentFields { get; set; } = [];

    [Required]
    public List<DataSetFieldCreateModelRequest> ChildFields { get; set; } = [];
    
    [Required]
    public Guid ParentDataSetId { get; set; }
    
    [Required]
    public Guid ChildDataSetId { get; set; }
    
    [Required]
    public ModelRelationshipType RelationshipType { get; set; }
    
    /// <summary>
    /// Optional intermediate data set; its two field lists below have no initializer and stay null
    /// when a client omits them.
    /// </summary>
    public Guid? RelationDatasetId { get; set; }
    
    public List<DataSetFieldCreateModelRequest> RelationDatasetParentFields { get; set; }
    public List<DataSetFieldCreateModelRequest> RelationDatasetChildFields { get; set; }
}
