using System.Text.Json;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using Xunit;

namespace WelveLia.Tests.WelveLiaShared;

public class CatalogPropertyTests
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    [Fact]
    public void Converter_round_trips_with_the_naming_policy()
    {
        var dto = new CatalogPropertyDto
        {
            DataSetId = Guid.NewGuid(),
            RowId = 7,
            MainFieldValue = new CatalogFieldValueDto("name", 1, "string", "Alpha")
        };

        var json = JsonSerializer.Serialize(dto, Web);
        var back = JsonSerializer.Deserialize<CatalogPropertyDto>(json, Web)!;

        Assert.Contains("\"mainFieldValue\"", json);
        Assert.Equal(dto.DataSetId, back.DataSetId);
        Assert.Equal("7", back.RowId.ToString());
        Assert.Equal("Alpha", back.MainFieldValue.Value!.ToString());
        Assert.Null(back.AdditionFieldValue);
    }

    [Fact]
    public void Converter_reads_an_entry_without_row_id_as_null_and_matches_names_in_any_case()
    {
        var list = JsonSerializer.Deserialize<List<CatalogPropertyDto?>>(
            """[{"MAINFIELDVALUE":{"alias":"a","value":"x"},"ROWID":"r1"},{"mainFieldValue":{"alias":"a","value":"y"}}]""", Web)!;

        Assert.Equal("r1", list[0]!.RowId.ToString());
        Assert.Equal(Guid.Empty, list[0]!.DataSetId);
        Assert.Null(list[1]);
    }

    [Fact]
    public void Complete_keeps_only_entries_with_row_id_and_main_field()
    {
        var full = new CatalogPropertyDto { RowId = 1, MainFieldValue = new CatalogFieldValueDto("a", null, null, "v") };
        var noMain = new CatalogPropertyDto { RowId = 2 };

        Assert.Equal([full], CatalogPropertyValues.Complete([full, noMain, null!]));
        Assert.Empty(CatalogPropertyValues.Complete(null));
        Assert.Null(CatalogPropertyValues.DiscardIncomplete(null));
    }
}
