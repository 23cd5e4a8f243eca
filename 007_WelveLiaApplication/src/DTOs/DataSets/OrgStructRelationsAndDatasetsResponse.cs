/*
 * Response holding data set create models and relationship structures as arrays, plus the org
 * structure template and business-roles flag.
 */
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.DTOs.DataSets;

public class OrgStructRelationsAndDatasetsResponse
{
    public DataSetCreateModelDto[] DataSets { get; set; }
    
    public RelationshipStructureDto[] Relations { get; set; }
    
    public OrgStructureTemplate OrgStructureTemplate { get; set; }
    
    public bool IsBusinessRolesEnabled { get; set; }
}
