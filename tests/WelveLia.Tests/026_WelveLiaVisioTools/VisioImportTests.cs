using System.IO.Packaging;
using System.Text;
using WelveLia.VisioTools;
using Xunit;

namespace WelveLia.Tests.VisioTools;

public class VisioImportTests
{
    private const string Ns = "xmlns=\"http://schemas.microsoft.com/office/visio/2012/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
    private const string RelPage = "http://schemas.microsoft.com/visio/2010/relationships/page";

    private static string Box(int id, double x, double y, string text) =>
        $"""<Shape ID="{id}" Master="1" Type="Shape"><Cell N="PinX" V="{x}"/><Cell N="PinY" V="{y}"/><Cell N="Width" V="1"/><Cell N="Height" V="0.5"/><Text>{text}</Text></Shape>""";

    /// <summary>A one-page .vsdx: two tasks (master 1) joined by a connector (master 2) from A's right to B's left.</summary>
    public static MemoryStream SmallVsdx(string taskMaster = "Task")
    {
        var ms = new MemoryStream();
        using (var package = Package.Open(ms, FileMode.Create))
        {
            var masters = package.CreatePart(new Uri("/visio/masters/masters.xml", UriKind.Relative), "application/vnd.ms-visio.masters+xml");
            Write(masters, $"""<Masters {Ns}><Master ID="1" NameU="{taskMaster}" Name="{taskMaster}"><Rel r:id="rId1"/></Master><Master ID="2" NameU="Dynamic connector" Name="Dynamic connector"><Rel r:id="rId2"/></Master></Masters>""");
            var pages = package.CreatePart(new Uri("/visio/pages/pages.xml", UriKind.Relative), "application/vnd.ms-visio.pages+xml");
            Write(pages, $"""<Pages {Ns}><Page Name="P1"><PageSheet><Cell N="PageWidth" V="8"/><Cell N="PageHeight" V="4"/></PageSheet><Rel r:id="rId1"/></Page></Pages>""");
            var page = package.CreatePart(new Uri("/visio/pages/page1.xml", UriKind.Relative), "application/vnd.ms-visio.page+xml");
            pages.CreateRelationship(new Uri("page1.xml", UriKind.Relative), TargetMode.Internal, RelPage, "rId1");
            Write(page, $"""
                <PageContents {Ns}><Shapes>{Box(1, 2, 2, "A")}{Box(2, 5, 2, "B")}
                <Shape ID="3" Master="2" Type="Shape"><Cell N="BeginX" V="2.5"/><Cell N="BeginY" V="2"/><Cell N="EndX" V="4.5"/><Cell N="EndY" V="2"/></Shape>
                </Shapes><Connects><Connect FromSheet="3" FromCell="BeginX" ToSheet="1"/><Connect FromSheet="3" FromCell="EndX" ToSheet="2"/></Connects></PageContents>
                """);
        }
        ms.Position = 0;
        return ms;
    }

    private static void Write(PackagePart part, string xml)
    {
        using var s = part.GetStream();
        s.Write(Encoding.UTF8.GetBytes(xml));
    }

    [Fact]
    public void VsdxGivesNodesAndConnector()
    {
        var model = PSModelFromVisioImport.CreateBpmnImporter(new() { [1] = "task", [2] = "Default" }).GetImportModel(SmallVsdx());

        var map = Assert.Single(model.Maps);
        Assert.Equal(["A", "B"], map.Nodes!.Select(n => n.Text));
        Assert.All(map.Nodes, n => Assert.Equal("task", n.Type));
        var c = Assert.Single(map.Connectors!);
        Assert.Equal((map.Nodes[0].Id, map.Nodes[1].Id), (c.SourceNodeId, c.TargetNodeId));
        Assert.Equal((4, 7), (c.SourcePointIndex, c.TargetPointIndex));
        Assert.Equal((1d, 0.5), (c.SourceAnchor.RelX, c.SourceAnchor.RelY));
    }

    [Fact]
    public void OnePageImportedWithAllPagesGetsNewNodeIds()
    {
        var model = PSModelFromVisioImport.CreateBpmnImporter(new() { [1] = "task", [2] = "Default" }).GetImportModel(SmallVsdx(), importAllPages: true);

        Assert.All(Assert.Single(model.Maps).Nodes!, n => Guid.Parse(n.Id));
    }

    [Fact]
    public void WithoutComparisonsNothingIsRead() =>
        Assert.Null(PSModelFromVisioImport.CreateBpmnImporter(null!).GetImportModel(new MemoryStream()).Maps);
}
