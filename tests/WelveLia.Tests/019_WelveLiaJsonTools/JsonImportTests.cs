using System.Text;
using WelveLia.JsonTools;
using Xunit;

namespace WelveLia.Tests.JsonTools;

public class JsonImportTests
{
    private static Stream Json(string s) => new MemoryStream(Encoding.UTF8.GetBytes(s));

    [Fact]
    public void JsonMapIsReadAndItsNodesPlaced()
    {
        var nodes = string.Join(",", Enumerable.Range(1, 6).Select(i => $$"""{"Id":"n{{i}}","Type":"task","Text":"T{{i}}","Width":100,"Height":40}"""));
        var model = new PSModelFromJsonImport().GetImportModel(Json($$"""{"Maps":[{"Notation":"bpmn","Nodes":[{{nodes}}]}]}"""));

        var placed = Assert.Single(model.Maps).Nodes!;
        Assert.Equal(6, placed.Count);
        // Five to a row, 50 apart: the sixth node starts the second row below the first.
        Assert.Equal((600d, 0d), (placed[4].X, placed[4].Y));
        Assert.Equal((0d, 90d), (placed[5].X, placed[5].Y));
    }

    [Fact]
    public void PlacedNodesKeepTheirCoordinates()
    {
        var model = new PSModelFromJsonImport().GetImportModel(Json("""{"Maps":[{"Notation":"bpmn","Nodes":[{"Id":"a","Type":"task","X":0,"Y":0},{"Id":"b","Type":"task","X":5,"Y":7}]}]}"""));

        Assert.Equal((5d, 7d), (model.Maps[0].Nodes![1].X, model.Maps[0].Nodes[1].Y));
        Assert.Equal((0d, 0d), (model.Maps[0].Nodes[0].X, model.Maps[0].Nodes[0].Y));
    }

    [Fact]
    public void MalformedJsonGivesNull() =>
        Assert.Null(new PSModelFromJsonImport().GetImportModel(Json("{")));
}
