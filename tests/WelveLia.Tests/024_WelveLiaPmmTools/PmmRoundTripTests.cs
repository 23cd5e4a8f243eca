using System.IO.Compression;
using WelveLia.PmmCore.Schema;
using WelveLia.PmmTools;
using Xunit;

namespace WelveLia.Tests.PmmTools;

public class PmmRoundTripTests
{
    [Fact]
    public async Task PmmExportThenImportGivesSameMap()
    {
        var map = new ExportMap
        {
            Name = "m1",
            Notation = "bpmn",
            Nodes =
            [
                new ExportNode { Id = "a", Type = "task", Text = "A", X = 10, Y = 20, Width = 120, Height = 60 },
                new ExportNode { Id = "b", Type = "end_event_none", Text = "B", X = 200, Y = 20, Width = 36, Height = 36 },
            ],
            Connectors = [new ExportConnector { Id = Guid.NewGuid(), Type = "step", SourceNodeId = "a", TargetNodeId = "b", SourcePointIndex = 4, TargetPointIndex = 7 }],
        };
        var config = new Configuration { NodeTemplates = [new ExportNodeTemplate { Level = 1, ElementName = "task", PropertyNames = ["p"] }] };

        var bytes = await new PSModelToPmmExport().GetExportFileByteArray(PSExportModel.Create(config, [map]));
        var model = new PSModelFromPmmImport().GetImportModel(new MemoryStream(bytes));

        var read = Assert.Single(model.Maps);
        Assert.Equal(("m1", "bpmn"), (read.Name, read.Notation));
        Assert.Equal(map.Nodes.Select(n => (n.Id, n.Type, n.Text, n.X, n.Y, n.Width, n.Height)),
            read.Nodes!.Select(n => (n.Id, n.Type, n.Text, n.X, n.Y, n.Width, n.Height)));
        var c = Assert.Single(read.Connectors!);
        Assert.Equal((map.Connectors[0].Id, "a", "b", 4, 7), (c.Id, c.SourceNodeId, c.TargetNodeId, c.SourcePointIndex, c.TargetPointIndex));
        Assert.Equal("task", Assert.Single(model.Configuration.NodeTemplates).ElementName);
    }

    [Fact]
    public async Task PmmExportLeavesOutMapsWithoutNodes()
    {
        var empty = new ExportMap { Name = "empty", Notation = "bpmn", Nodes = [] };
        var bytes = await new PSModelToPmmExport().GetExportFileByteArray(PSExportModel.Create(new Configuration(), [empty]));

        Assert.Empty(new PSModelFromPmmImport().GetImportModel(new MemoryStream(bytes)).Maps);
    }

    [Fact]
    public async Task PmmExportWithoutMapsWritesManifestAndConfiguration()
    {
        var bytes = await new PSModelToPmmExport().GetExportFileByteArray(PSExportModel.Create(new Configuration(), null));

        using var zip = new ZipArchive(new MemoryStream(bytes));
        Assert.Equal(["main.xml", "pm/configuration.xml"], zip.Entries.Select(e => e.FullName).Order());
    }

    [Fact]
    public async Task PmmExportLeavesOutMapsWithNullNodes()
    {
        var bytes = await new PSModelToPmmExport().GetExportFileByteArray(PSExportModel.Create(new Configuration(), [new ExportMap { Name = "none", Notation = "bpmn" }]));

        Assert.Empty(new PSModelFromPmmImport().GetImportModel(new MemoryStream(bytes)).Maps);
    }
}
