using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.Application.DTOs.ProcessModeling.Properties;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using Xunit;

namespace WelveLia.Tests.Server;

public class DynamicPropertyActualizerTests
{
    // Catalogue facade: keeps the templates it was given and answers every property with Fresh.
    public class Facade : DispatchProxy
    {
        public static int TypeId;
        public static List<int> Templates = [];
        public static readonly CatalogPropertyDto Fresh = new() { RowId = 1 };
        protected override object? Invoke(MethodInfo? m, object?[]? a)
        {
            if (m!.Name == nameof(IPropertyTypeService.GetAll))
                return Task.FromResult(new[] { new PropertyTypeDto { Id = TypeId, Name = "", EditorType = "dxButton", Format = "", DataType = "", Category = "", CategoryAlias = "Справочники" } });
            if (m.Name == nameof(IDataSetQueryFacade.GetCatalogPropertiesAsync))
            {
                Templates = ((List<PropertyTemplate>)a![1]!).Select(t => t.Id).ToList();
                return Task.FromResult(((List<CatalogPropertyWithPropertyMetaData>)a[0]!).ToDictionary(p => p.PropertyId, _ => new List<CatalogPropertyDto> { Fresh }));
            }
            return Task.FromResult<Dictionary<Guid, List<OrgStructurePropertyDto>>>(null!);
        }
    }

    // Catalogue values are refreshed against the templates bound to the batch's node types only;
    // file details are re-read from storage and files gone from it are dropped.
    [Fact]
    public async Task Actualize_RefreshesCatalogOfBoundTemplates_AndFiles()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "dpa_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var type = new PropertyType();
            db.BaseTypes.Add(new BaseType { Name = "Catalog", EditorType = "dxButton", DataType = "string", PropertyType = type });
            PropertyTemplate T(string n) => new() { Name = n, DisplayName = n, Formula = "", Comment = "", Type = type,
                PropertyTemplateGroup = new PropertyTemplateGroup { Title = n, Order = 0 }, OrgStructureTemplate = new() };
            NotationElement E(string n, PropertyTemplate t) => new() { Name = n, DisplayName = n, Type = n, SubType = "", IsActive = true, Markers = [],
                Styles = new NotationElementStyles { Width = 1, Height = 1, TextColor = "", FillColor = "", BorderColor = "", BorderType = "", FontSize = 1 },
                NodeTemplates = [new NodeTemplate { Name = n, PropertyTemplates = [t] }] };
            var (task, ev) = (T("task prop"), T("event prop"));
            db.NotationElements.AddRange(E("task", task), E("event", ev));
            var file = new StorageFile { Title = "new", Extension = "pdf", Length = 1, CreateUserId = "u" };
            db.StorageFiles.Add(file);
            await db.SaveChangesAsync();
            Facade.TypeId = type.Id;
            var property = new NodePropertyState(Guid.NewGuid(), task.Id, null, null, [new CatalogPropertyDto { RowId = 1 }], null,
                [new FileEntityViewModel { Id = file.Id, Name = "old" }, new FileEntityViewModel { Id = Guid.NewGuid(), Name = "gone" }]);

            await new DynamicPropertyActualizer(db, DispatchProxy.Create<IPropertyTypeService, Facade>(), DispatchProxy.Create<IDataSetQueryFacade, Facade>())
                .ActualizeAsync([property], ["task"]);

            Assert.Equal([task.Id], Facade.Templates);
            Assert.Same(Facade.Fresh, Assert.Single(property.CatalogRowValues!));
            Assert.Equal((file.Id, "new", "pdf"), (Assert.Single(property.FileEntities!).Id, property.FileEntities![0].Name, property.FileEntities[0].Extension));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
