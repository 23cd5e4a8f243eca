/*
 * Pairs a data set relationship with a direction. The constructor sets both, and the init
 * accessors also allow object-initializer overrides.
 */
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.DTOs.OrgStruct;

public class OrganizationalStructureGraphDto
{
    public OrganizationalStructureGraphDto(Direction direction, DataSetRelationship relationship)
    {
        Direction = direction;
        Relationship = relationship;
    }

    public Direction Direction { get; init; }

    public DataSetRelationship Relationship { get; init; }
}
