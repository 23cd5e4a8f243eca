using System.Security.Claims;
using System.Threading.Channels;
using FluentValidation;
using Mapster;
using MapsterMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using WelveLia.ApiControllers.Catalogs;
using WelveLia.ApiControllers.OrgStructureCatalogs;
using WelveLia.Application.Commands.DataSets.Implementations;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Commands;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.TaskRecorder.Events;
using WelveLia.Infrastructure.Repositories;
using WelveLia.Mappings;
using WelveLia.Models.Requests.DataSet.Create;
using WelveLia.Models.Requests.DataSet.Update;
using WelveLia.Services.DataSets;
using WelveLia.Services.OrgStructure;
using Xunit;

namespace WelveLia.Tests.Server;

public class CatalogsApiControllerTests
{
    // A catalog created through the endpoint is stored with its table; updating a row through the
    // endpoint changes it in the table and tells the task recorder which data set and rows changed.
    [Fact]
    public Task CreateCatalog_ThenUpdateRow() => DataSetServiceTests.WithCatalogService(async (service, db) =>
    {
        var cfg = new TypeAdapterConfig();
        new DataSetProfile().Register(cfg);
        var mapper = new Mapper(cfg);
        var sp = new ServiceCollection().AddSingleton<IDataSetService>(service)
            .AddSingleton<IValidator<DataSetCreateModelDto>>(new DataSetCreateModelDtoValidator()).BuildServiceProvider();
        var uow = new UnitOfWork(db, Microsoft.Extensions.Options.Options.Create(new System.Text.Json.JsonSerializerOptions()), NullLogger<UnitOfWork>.Instance);
        var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(
            Microsoft.Extensions.Options.Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
        var facade = new DataSetFacade(new CommandInvoker(NullLogger<CommandInvoker>.Instance, uow), new CommandFactory(sp, mapper),
            service, db, localizer, null!, mapper);
        var events = Channel.CreateUnbounded<OhsUpdatedEvent>();
        var controller = new CatalogsApiController(NullLogger<CatalogsApiController>.Instance, facade, facade, null!, mapper, localizer, null!, events.Writer)
        {
            ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim(ClaimTypes.NameIdentifier, Guid.NewGuid().ToString())], "test")) } }
        };
        var id = Guid.NewGuid();

        Assert.IsType<OkResult>(await controller.CreateCatalog(new DataSetCreateModelRequest
        {
            Id = id, Name = "Cities",
            Fields =
            [
                new() { Alias = "Code", DataType = "text", IsPrimaryKey = true, IsRequired = true, DisplayOrder = 0 },
                new() { Alias = "Title", DataType = "text", IsMain = true, DisplayOrder = 1 }
            ]
        }));
        Assert.Contains(await service.GetAllDataSetsAsync(DataSetType.Catalog, default), d => d.Id == id && d.Name == "Cities");
        await service.AddRowsAsync(id, [new() { ["Code"] = "A", ["Title"] = "Alpha" }], DataSetType.Catalog, default);

        var rows = new List<Dictionary<string, object>> { new() { ["Code"] = "A", ["Title"] = "Alef" } };
        Assert.IsType<OkObjectResult>(await controller.UpdateRows(new UpdateRowsRequest { DataSetId = id, RowsData = rows }, DataSetType.Catalog, default));

        var titleField = (await service.GetDataSetWithFieldsAsync(id, default))!.Fields.Single(f => f.Alias == "Title").Name;
        var conn = (Npgsql.NpgsqlConnection)Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.GetDbConnection(db.Database);
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync();
        Assert.Equal("Alef", await new Npgsql.NpgsqlCommand($"SELECT \"{titleField}\" FROM \"Catalogs\".\"dataset_{id}\"", conn).ExecuteScalarAsync());
        Assert.True(events.Reader.TryRead(out var ev));
        Assert.Equal(id, ev.DatasetId);
        Assert.Same(rows, ev.RowsData);
    });
}
