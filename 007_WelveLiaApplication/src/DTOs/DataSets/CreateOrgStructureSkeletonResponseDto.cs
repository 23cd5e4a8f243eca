/*
 * Response pairing a message with the resulting org structure skeleton.
 */
namespace WelveLia.Application.DTOs.DataSets;

public class CreateOrgStructureSkeletonResponseDto
{
    public string Message {get;set;}
    public OrgStructureDto OrgStructureSkeleton {get;set;}
}
