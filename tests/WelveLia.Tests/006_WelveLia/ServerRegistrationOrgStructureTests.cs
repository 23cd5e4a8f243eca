using System.Text.Json;
using MapsterMapper;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Models.Requests.DataSet.Create;
using Xunit;

namespace WelveLia.Tests.Server;

/// <summary>The org-structure job through the services as the server registers them.</summary>
[Collection("Server")]
public class ServerRegistrationOrgStructureTests
{
    // The simple template is fetched, sent back as the skeleton, a unit with a child unit, a position and an employee are added, and the tree is read back.
    [Fact]
    public Task OrgStructureBuiltFromTemplate() => ServerRegistrationJobsTests.WithServer(async sp =>
    {
        var template = sp.GetRequiredService<IOrgStructureTemplateService>().BuildTemplate(OrgStructureTemplate.SimplePattern, false);
        // The client posts the template back as the create-skeleton request.
        var json = JsonSerializer.Serialize(template, JsonSerializerOptions.Web);
        var request = JsonSerializer.Deserialize<CreateSkeletonRequest>(json, JsonSerializerOptions.Web)!;
        var facade = sp.GetRequiredService<IDataSetFacade>();
        Assert.Null(await sp.GetRequiredService<IOrgStructureService>().GetOrgStructureWithDataSetAsync(default));
        await facade.CreateSkeletonAsync(sp.GetRequiredService<IMapper>().Map<CreateSkeletonDto>(request), Guid.NewGuid(), default);

        var (units, positions, employees) = (template.Datasets[0], template.Datasets[1], template.Datasets[2]);
        Dictionary<string, object> Row(WelveLia.Application.DTOs.DataSets.DataSetCreateModelDto ds, params object[] v) =>
            ds.Fields.OrderBy(f => f.DisplayOrder).Select((f, i) => (f.Name, v[i])).Where(p => p.Item2 != null).ToDictionary(p => p.Name, p => p.Item2);
        await facade.AddRowsAsync(units.Id, [Row(units, "1", "Head office", null!), Row(units, "2", "Sales", "1")], DataSetType.OrgStructure, default);
        await facade.AddRowsAsync(positions.Id, [Row(positions, "p1", "Manager", "2")], DataSetType.OrgStructure, default);
        await facade.AddRowsAsync(employees.Id, [Row(employees, "e1", "Ivanov", "p1")], DataSetType.OrgStructure, default);

        var query = sp.GetRequiredService<IDataSetQueryFacade>();
        var root = Assert.Single(await query.GetOrgStructureRootTreeDataAsync(default));
        Assert.Contains("Head office", root.Data.Values);
        Assert.True(root.HaveSelfReferenceChildren);
        var child = Assert.Single(await query.GetOrgStructureTreeLeafAsync(new GetChildDataRequestDto(units.Id, "1", "1", false), default));
        Assert.Contains("Sales", child.Data.Values);
        Assert.True(child.HaveChildren);
        var position = Assert.Single(await query.GetOrgStructureTreeLeafAsync(new GetChildDataRequestDto(units.Id, "2", "2", true), default));
        Assert.Contains("Manager", position.Data.Values);
    });
}
