using System.Text;
using System.Xml.Schema;
using WelveLia.BusinessStudioTools;
using WelveLia.Tests.VisioTools;
using Xunit;

namespace WelveLia.Tests.BusinessStudioTools;

public class BsImportTests
{
    private static string Sheet(string name, params string[][] rows) =>
        $"""<Worksheet {name}><Table>{string.Concat(rows.Select(r => "<Row>" + string.Concat(r.Select(v => $"""<Cell><Data ss:Type="String">{v}</Data></Cell>""")) + "</Row>"))}</Table></Worksheet>""";

    private static Stream Export(string diagramHex, string sheetName = "ss:Name=\"BizArch.ActivityObsolete\"") => new MemoryStream(Encoding.UTF8.GetBytes(
        """<?xml version="1.0"?><Workbook xmlns="urn:schemas-microsoft-com:office:spreadsheet" xmlns:ss="urn:schemas-microsoft-com:office:spreadsheet">"""
        + Sheet(sheetName, ["guid_Key", "ActivityType", "Name"], ["A1", "BPMN", "Order"])
        + Sheet("ss:Name=\"BizArch.ActivityDiagramFileStructure\"", ["guid_Owner", "File"], ["A1", "0x" + diagramHex])
        + "</Workbook>"));

    // "Task" is a Business Studio name and "BPMN Action" a BPMN stencil name: both tables map them.
    [Theory]
    [InlineData("Task")]
    [InlineData("BPMN Action")]
    public void BusinessStudioExportGivesItsDiagram(string taskMaster)
    {
        var hex = Convert.ToHexString(VisioImportTests.SmallVsdx(taskMaster).ToArray());

        var model = PSModelFromBsImporter.CreateBpmnImporter().GetImportModel(Export(hex));

        var map = Assert.Single(model.Maps);
        Assert.Equal("Order", map.Name);
        Assert.Equal(["A", "B"], map.Nodes!.Select(n => n.Text));
        Assert.All(map.Nodes, n => Assert.Equal("task", n.Type));
        Assert.Equal((map.Nodes[0].Id, map.Nodes[1].Id), (map.Connectors![0].SourceNodeId, map.Connectors[0].TargetNodeId));
    }

    [Fact]
    public void WorksheetWithoutNameFailsTheSchema() =>
        Assert.Throws<XmlSchemaValidationException>(() => PSModelFromBsImporter.CreateBpmnImporter().GetImportModel(Export("00", "")));
}
