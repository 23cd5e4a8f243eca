using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using Xunit;
using DataSetEntity = WelveLia.Domain.ProcessModeling.Entities.DataSets.DataSet;

namespace WelveLia.Tests.WelveLiaApplication;

public class SubQuerySpecificationTests
{
    private static DataSetField Field(string name, int order) => new() { Id = Guid.NewGuid(), Name = name, DisplayOrder = order };

    private static DataSetRelationship Relationship() => new()
    {
        ParentDataSetId = Guid.NewGuid(),
        ParentDataSet = new DataSetEntity { Name = "Departments" },
        ChildDataSetId = Guid.NewGuid(),
        ChildDataSet = new DataSetEntity { Name = "Positions" },
        ParentFields = [Field("p3", 3), Field("p1", 1), Field("p2", 2)],
        ChildFields = [Field("c2", 2), Field("c1", 1)],
    };

    [Fact]
    public void Step_down_the_tree_joins_the_child_set_pairing_fields_by_display_order()
    {
        var rel = Relationship();

        var spec = SubQuerySpecification.BuildJoinSpecByDataSetRelation(new OrganizationalStructureGraphDto(Direction.Child, rel));

        Assert.Same(rel.ChildDataSet, spec.DataSet);
        Assert.Equal(["p1->c1", "p2->c2"], spec.Fields.Select(f => $"{f.BaseFieldName.Name}->{f.JoinFieldName.Name}"));
    }

    [Fact]
    public void Step_up_the_tree_joins_the_parent_set_on_the_first_pair_only()
    {
        var rel = Relationship();

        var spec = SubQuerySpecification.BuildJoinSpecByDataSetRelation(new OrganizationalStructureGraphDto(Direction.Parent, rel));

        Assert.Same(rel.ParentDataSet, spec.DataSet);
        var pair = Assert.Single(spec.Fields);
        Assert.Equal(("p3", "c2"), (pair.BaseFieldName.Name, pair.JoinFieldName.Name));
    }
}
