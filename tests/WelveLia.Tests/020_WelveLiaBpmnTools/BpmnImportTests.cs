using System.Text;
using System.Xml.Schema;
using WelveLia.BpmnTools;
using WelveLia.PmmCore.Schema;
using Xunit;

namespace WelveLia.Tests.BpmnTools;

public class BpmnImportTests
{
    private const string Head = """
        <?xml version="1.0" encoding="UTF-8"?>
        <definitions xmlns="http://www.omg.org/spec/BPMN/20100524/MODEL" xmlns:bpmndi="http://www.omg.org/spec/BPMN/20100524/DI" xmlns:dc="http://www.omg.org/spec/DD/20100524/DC" xmlns:di="http://www.omg.org/spec/DD/20100524/DI" id="D" targetNamespace="urn:t">
        """;

    private static string Shape(string id, int x, int y, int w, int h, string extra = "") =>
        $"""<bpmndi:BPMNShape bpmnElement="{id}"{extra}><dc:Bounds x="{x}" y="{y}" width="{w}" height="{h}"/></bpmndi:BPMNShape>""";

    private static string Edge(string id, params int[] xy) =>
        $"""<bpmndi:BPMNEdge bpmnElement="{id}">{string.Concat(xy.Chunk(2).Select(p => $"""<di:waypoint x="{p[0]}" y="{p[1]}"/>"""))}</bpmndi:BPMNEdge>""";

    private static readonly string PoolWithTwoLanes = Head + """
        <collaboration id="C"><participant id="Pool" name="Shop" processRef="P"/></collaboration>
        <process id="P">
          <laneSet id="LS">
            <lane id="L1" name="Clerk"><flowNodeRef>S</flowNodeRef><flowNodeRef>T1</flowNodeRef><flowNodeRef>G</flowNodeRef><flowNodeRef>E</flowNodeRef></lane>
            <lane id="L2" name="Manager"><flowNodeRef>T2</flowNodeRef></lane>
          </laneSet>
          <startEvent id="S"/><task id="T1" name="Check"/><exclusiveGateway id="G" default="F4"/><userTask id="T2" name="Approve"/><endEvent id="E"/>
          <sequenceFlow id="F1" sourceRef="S" targetRef="T1"/>
          <sequenceFlow id="F2" sourceRef="T1" targetRef="G"/>
          <sequenceFlow id="F3" name="yes" sourceRef="G" targetRef="T2"><conditionExpression>big</conditionExpression></sequenceFlow>
          <sequenceFlow id="F4" sourceRef="G" targetRef="E"/>
          <sequenceFlow id="F5" sourceRef="T2" targetRef="E"/>
        </process>
        <bpmndi:BPMNDiagram><bpmndi:BPMNPlane bpmnElement="C">
        """
        + Shape("Pool", 100, 50, 700, 300) + Shape("L1", 130, 50, 670, 150) + Shape("L2", 130, 200, 670, 150)
        + Shape("S", 180, 107, 36, 36) + Shape("T1", 260, 85, 100, 80) + Shape("G", 410, 100, 50, 50)
        + Shape("T2", 510, 235, 100, 80) + Shape("E", 680, 107, 36, 36)
        + Edge("F1", 216, 125, 260, 125) + Edge("F2", 360, 125, 410, 125) + Edge("F3", 435, 150, 435, 275, 510, 275)
        + Edge("F4", 460, 125, 680, 125) + Edge("F5", 610, 275, 698, 275, 698, 143)
        + "</bpmndi:BPMNPlane></bpmndi:BPMNDiagram></definitions>";

    private static List<ExportMap> Import(string xml, bool importChildMap = false) =>
        new PSModelFromBpmnImport().GetImportModel(new MemoryStream(Encoding.UTF8.GetBytes(xml)), importChildMap).Maps;

    [Fact]
    public void PoolWithTwoLanes_ImportsNodesAndFlows()
    {
        var map = Assert.Single(Import(PoolWithTwoLanes));

        var pool = Assert.Single(map.Nodes!);
        Assert.Equal(("horizontalRoad", "Shop"), (pool.Type, pool.Text));
        Assert.Equal(["Clerk", "Manager"], pool.Children.Select(l => l.Text));
        Assert.Equal(["end_event_none", "gateway_xor", "start_event_none", "task"], pool.Children[0].Children.Select(n => n.Type).Order());
        var approve = Assert.Single(pool.Children[1].Children);
        Assert.Equal(("userTask", "Approve", pool.Children[1].Id), (approve.Type, approve.Text, approve.ParentId));

        var nodes = PSModelFromBpmnImport.GetAllExportNodes(map).ToDictionary(n => n.Id);
        Assert.All(nodes.Keys, id => Guid.Parse(id));
        Assert.Equal(5, map.Connectors!.Count);
        Assert.All(map.Connectors, c => Assert.True(nodes.ContainsKey(c.SourceNodeId) && nodes.ContainsKey(c.TargetNodeId)));
        var conditional = Assert.Single(map.Connectors, c => c.Text == "yes");
        Assert.Equal(("rhomb", "step", "solid"), (conditional.MarkerStart, conditional.Type, conditional.LineStyle));
        Assert.Equal(approve.Id, conditional.TargetNodeId);
        Assert.Equal("crossed", Assert.Single(map.Connectors, c => nodes[c.SourceNodeId].Type == "gateway_xor" && c.Text == "").MarkerStart);
    }

    [Fact]
    public void SubProcess_GetsAChildMapJoinedToItsNode()
    {
        var xml = Head + """
            <process id="P"><startEvent id="S"/><subProcess id="SP" name="Inner"><task id="T" name="Do"/></subProcess>
            <sequenceFlow id="F" sourceRef="S" targetRef="SP"/></process>
            <bpmndi:BPMNDiagram><bpmndi:BPMNPlane bpmnElement="P">
            """ + Shape("S", 100, 100, 36, 36) + Shape("SP", 200, 60, 300, 200, " isExpanded=\"true\"") + Shape("T", 250, 100, 100, 80)
            + Edge("F", 136, 118, 200, 118) + "</bpmndi:BPMNPlane></bpmndi:BPMNDiagram></definitions>";

        var maps = Import(xml, importChildMap: true);

        Assert.Equal(2, maps.Count);
        var host = Assert.Single(maps[0].Nodes!, n => n.Type == "sub_process_collapsed");
        Assert.Equal(host.Id, maps[1].ParentNodeId);
        Assert.Equal("Inner", maps[1].Name);
        Assert.Equal("Do", Assert.Single(maps[1].Nodes!).Text);
        Assert.Single(maps[0].Connectors!);
    }

    [Fact]
    public void DocumentWithoutDiagram_IsImported()
    {
        var xml = Head + """<process id="P"><startEvent id="S"/><task id="T" name="Do"/><sequenceFlow id="F" sourceRef="S" targetRef="T"/></process></definitions>""";

        Assert.Single(Import(xml));
    }

    [Fact]
    public void LaneWithoutShape_IsLeftOut()
    {
        var map = Assert.Single(Import(PoolWithTwoLanes.Replace(Shape("L2", 130, 200, 670, 150), "")));

        Assert.Equal(["Clerk"], Assert.Single(map.Nodes!, n => n.Type == "horizontalRoad").Children.Select(l => l.Text));
    }

    [Fact]
    public void AnnotationOnRootTask_BecomesItsCallout()
    {
        var xml = Head + """
            <process id="P"><task id="T" name="Do"/><textAnnotation id="A"><text>Note</text></textAnnotation>
            <association id="As" sourceRef="T" targetRef="A"/></process>
            <bpmndi:BPMNDiagram><bpmndi:BPMNPlane bpmnElement="P">
            """ + Shape("T", 100, 100, 100, 80) + Shape("A", 250, 40, 100, 30) + Edge("As", 200, 120, 250, 55)
            + "</bpmndi:BPMNPlane></bpmndi:BPMNDiagram></definitions>";

        var task = Assert.Single(Assert.Single(Import(xml)).Nodes!);
        Assert.Equal("Note", Assert.Single(task.Callouts!).Value);
    }

    [Fact]
    public void DocumentWithoutDefinitionsRoot_IsRejectedBySchemaValidation()
    {
        var ex = Assert.ThrowsAny<InvalidOperationException>(() => Import("""<process xmlns="http://www.omg.org/spec/BPMN/20100524/MODEL" id="P"/>"""));
        Assert.IsType<XmlSchemaValidationException>(ex.InnerException);
    }
}
