/*
 * Builds a sub-query description for one relationship in an organizational-structure graph, naming
 * the data set to query and the field pairs that join it. The choice depends on whether the
 * relationship links a set to itself and on the traversal direction.
 */
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using DataSetEntity = WelveLia.Domain.ProcessModeling.Entities.DataSets.DataSet;

namespace WelveLia.Application.Specifications.DataSet;

public class SubQuerySpecification
{
    public required DataSetEntity DataSet { get; set; }
    public required IEnumerable<JoinSpecification> JoinSpecifications { get; set; }
    public required IEnumerable<JoinFieldSpecification> Fields { get; set; }

    public static SubQuerySpecification BuildJoinSpecByDataSetRelation(OrganizationalStructureGraphDto organizationalStructureGraphDto)
    {
        // For a self-referencing relationship, the set joins to itself through its primary key
        // paired with its foreign key. Both fields must exist, or First throws.
        if (organizationalStructureGraphDto.Relationship.ParentDataSetId == organizationalStructureGraphDto.Relationship.ChildDataSetId)
        {
            return new SubQuerySpecification
            {
                DataSet = organizationalStructureGraphDto.Relationship.ParentDataSet,
                JoinSpecifications = [],
                Fields = [
                    new JoinFieldSpecification(organizationalStructureGraphDto.Relationship.ParentDataSet.Fields.First(f => f.IsPrimaryKey), organizationalStructureGraphDto.Relationship.ParentDataSet.Fields.First(f => f.IsForeignKey)),
                ]
            };
        }

        // Outgoing queries the child set and pairs parent and child fields by DisplayOrder, and
        // Zip stops at the shorter list, so 3 parent and 2 child fields give 2 pairs. Any other
        // direction queries the parent set and joins only the first parent field with the first
        // child field, in stored order.
        return organizationalStructureGraphDto.Direction switch
        {
            // root as "parent" with children as "child"
            Direction.Outgoing => new SubQuerySpecification
            {
                DataSet = organizationalStructureGraphDto.Relationship.ChildDataSet,
                JoinSpecifications = [],
                Fields = organizationalStructureGraphDto.Relationship.ParentFields
                    .OrderBy(v => v.DisplayOrder)
                    .Zip(organizationalStructureGraphDto.Relationship.ChildFields.OrderBy(v => v.DisplayOrder),
                        (field1, field2) => new JoinFieldSpecification(field1, field2))
            },
            // root as "child" with parents as "parent"
            _ => new SubQuerySpecification
            {
                DataSet = organizationalStructureGraphDto.Relationship.ParentDataSet,
                JoinSpecifications = [],
                Fields = [
                    new JoinFieldSpecification(organizationalStructureGraphDto.Relationship.ParentFields.First(), organizationalStructureGraphDto.Relationship.ChildFields.First()),
                ]
            }
        };
    }
}
