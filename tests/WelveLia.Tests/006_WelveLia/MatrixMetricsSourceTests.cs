using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Telemetry.Sources.Matrix;
using Xunit;

namespace WelveLia.Tests.Server;

public class MatrixMetricsSourceTests
{
    // Each stored matrix gets its axes' data types from its property templates; an absent row axis is left out.
    [Fact]
    public async Task Matrices_AxesFromStoredTemplates()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "mtx_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var type = new PropertyType();
            db.BaseTypes.Add(new BaseType { Name = "Number", EditorType = "number", DataType = "decimal", PropertyType = type });
            var template = new PropertyTemplate { Name = "cost", DisplayName = "Cost", Formula = "", Comment = "", Type = type,
                PropertyTemplateGroup = new PropertyTemplateGroup { Title = "g", Order = 0 }, OrgStructureTemplate = new() };
            db.PropertyTemplates.Add(template);
            await db.SaveChangesAsync();
            var matrix = new Matrix { Name = "m", ColumnPropertyTemplateId = template.Id, CellSystemProperty = SystemPropertyKind.ElementName,
                AdditionalProperties = [new MatrixAdditionalProperty { SystemProperty = SystemPropertyKind.ElementName }] };
            db.Matrices.Add(matrix);
            await db.SaveChangesAsync();

            var source = new MatrixMetricsSource(db);
            using var stream = new MemoryStream();
            await source.LoadMetrics(stream, CancellationToken.None);
            var m = JsonDocument.Parse(stream.ToArray()).RootElement.GetProperty("matrices").GetProperty(matrix.Id.ToString());
            Assert.False(m.GetProperty("has_row_axis").GetBoolean());
            Assert.False(m.TryGetProperty("row", out _));
            Assert.Equal("decimal", m.GetProperty("column").GetProperty("data_type").GetString());
            Assert.True(m.GetProperty("cell").GetProperty("is_system_property").GetBoolean());
            Assert.Equal(1, m.GetProperty("additional_properties").GetArrayLength());
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
