using MapsterMapper;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Domain.Common.Enums;
using WelveLia.Models.Requests.DataSet.Create;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using Xunit;

namespace WelveLia.Tests.Server;

[Collection("Server")]
public class ServerRegistrationCatalogTests
{
    // A catalog is created as the create-catalog endpoint does, two rows are added and read back through get-data.
    [Fact]
    public Task CatalogCreatedWithRows() => ServerRegistrationJobsTests.WithServer(async sp =>
    {
        var facade = sp.GetRequiredService<IDataSetFacade>();
        var user = new UserDto(Guid.NewGuid(), null, "User");
        var id = Guid.NewGuid();
        await facade.CreateDataSetAsync(sp.GetRequiredService<IMapper>().Map<DataSetCreateModelDto>(new DataSetCreateModelRequest
        {
            Id = id, Name = "Cities",
            Fields =
            [
                new() { Alias = "Code", DataType = "text", IsPrimaryKey = true, IsRequired = true, DisplayOrder = 0 },
                new() { Alias = "Title", DataType = "text", IsMain = true, DisplayOrder = 1 }
            ]
        }), DataSetType.Catalog, user.Id, default);
        await facade.AddRowsAsync(id, [new() { ["Code"] = "A", ["Title"] = "Alpha" }, new() { ["Code"] = "B", ["Title"] = "Beta" }], DataSetType.Catalog, default);

        var data = await sp.GetRequiredService<IDataSetQueryFacade>().GetDataAsync(id, new DataSetDataRequestDto { DataSetType = DataSetType.Catalog }, user, default);
        Assert.Equal("Cities", data.DataSetName);
        Assert.Equal(2, data.Pagination.TotalRecords);
        Assert.Contains(data.Data, r => r.ContainsValue("A") && r.ContainsValue("Alpha"));
        Assert.Contains(data.Data, r => r.ContainsValue("B") && r.ContainsValue("Beta"));
    });
}
