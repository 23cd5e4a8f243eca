using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.DTOs.Core.Identity.UserGroup;
using WelveLia.Models.Requests.DataSet;
using WelveLia.SerializationTypes;
using WelveLia.ViewModels.Allocation;
using Xunit;

namespace WelveLia.Tests.Server;

public class ModelRulesTests
{
    private static QueryData Rows(params string[] names) => new()
    {
        FieldData = [new QueryFieldData { ColumnName = "application_name" }],
        QueryResult = names.Select((n, i) => (i, n)).ToDictionary(x => (long)x.i, x => new[] { x.n })
    };

    [Fact]
    public void Working_program_import_rejects_blank_and_repeated_names()
    {
        Assert.False(Rows("a.exe", "b.exe").CheckNotEmptyFieldData(0));
        Assert.True(Rows("a.exe", " ").CheckNotEmptyFieldData(0));
        Assert.False(Rows("a.exe", "b.exe").CheckNotUniqueValuesFieldData(0));
        Assert.True(Rows("a.exe", "a.exe").CheckNotUniqueValuesFieldData(0));
    }

    [Fact]
    public void Preview_cut_on_a_clone_leaves_the_cached_rows_whole()
    {
        var cached = Rows("a", "b", "c");
        var preview = (QueryData)cached.Clone();
        preview.QueryResult = preview.QueryResult.Take(1).ToDictionary(x => x.Key, x => x.Value);
        preview.FieldData[0].ColumnAlias = "name";

        Assert.Equal(3, cached.QueryResult.Count);
        Assert.Null(cached.FieldData[0].ColumnAlias);
    }

    [Fact]
    public void Group_connector_type_follows_its_first_connector()
    {
        UserGroupDto Group(params UserConnectorType[] types) => new()
        {
            Id = 1, Connectors = types.Select((t, i) => new ConnectorDto { Id = i, Name = null, Type = t }).ToList()
        };

        Assert.Equal(ConnectorType.Ldap, Group(UserConnectorType.Ldap).ConnectorType);
        Assert.Equal(ConnectorType.OpenId, Group(UserConnectorType.OpenId, UserConnectorType.Ldap).ConnectorType);
        Assert.Equal(ConnectorType.LocalGroup, Group().ConnectorType);
    }

    [Fact]
    public void Group_audit_lists_each_changed_field_with_old_and_new_value()
    {
        var before = new UserGroupDto { Id = 1, Name = "A", Description = "d" };
        var after = before with { Name = "B" };

        var change = Assert.Single(before.ShowDifferenceWithDto(after));
        Assert.Equal(("Name", "A", "B"), (change.ParameterName, change.OldValue, change.NewValue));
    }

    [Fact]
    public void Hierarchy_key_reads_back_the_row_ids_of_its_path()
    {
        var key = new OrgStructureHierarchyKeyDto("unit 1", "pos-2", "emp.3");
        var path = key.BuildPath(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());

        Assert.Equal(key, OrgStructureHierarchyKeyDto.FromLTree(path));
        Assert.Equal(new OrgStructureHierarchyKeyDto("unit 1"),
            OrgStructureHierarchyKeyDto.FromLTree(new OrgStructureHierarchyKeyDto("unit 1", null, "emp").BuildPath(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid())));
    }

    [Fact]
    public void Data_set_name_is_trimmed_before_its_length_check()
    {
        bool Valid(string name)
        {
            var request = new DataSetModelRequest { Name = name };
            return Validator.TryValidateObject(request, new ValidationContext(request), null, true);
        }

        Assert.True(Valid(" abc "));
        Assert.False(Valid(" ab "));
        Assert.False(Valid(new string('x', 101)));
    }
}
