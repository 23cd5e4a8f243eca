using Microsoft.Extensions.Logging.Abstractions;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization;
using WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;
using Xunit;

namespace WelveLia.Tests.WelveLiaInfrastructureAiServices;

public class LayoutTests
{
    private static ProcessMapDto Map(string notation, (string Id, string Type)[] steps, params (string From, string To)[] flows) => new()
    {
        Name = "p",
        Notation = notation,
        Steps = steps.Select(s => new ProcessStepDto { Id = s.Id, Name = s.Id, Type = s.Type }).ToList(),
        Connections = flows.Select((f, i) => new ProcessConnectionDto { Id = "c" + i, FromStepId = f.From, ToStepId = f.To }).ToList()
    };

    private static bool Overlap(LayoutNode a, LayoutNode b) =>
        a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;

    private static void AssertNoOverlap(LayoutGraph graph)
    {
        var nodes = graph.Nodes.Where(n => !n.IsDummy).ToList();
        for (var i = 0; i < nodes.Count; i++)
            for (var j = i + 1; j < nodes.Count; j++)
                Assert.False(Overlap(nodes[i], nodes[j]), $"{nodes[i].Id} overlaps {nodes[j].Id}");
    }

    [Fact]
    public void Bpmn_process_with_exclusive_gateway_is_laid_out_left_to_right_without_overlaps()
    {
        var map = Map("bpmn",
            [("s", "start"), ("t1", "task"), ("g", "gateway_xor"), ("t2", "task"), ("t3", "task"), ("e", "end")],
            ("s", "t1"), ("t1", "g"), ("g", "t2"), ("g", "t3"), ("t2", "e"), ("t3", "e"));
        var graph = new BpmnGraphBuilder().BuildGraph(map);

        BpmnNormalizationPipeline.CreateDefault().Normalize(graph, CancellationToken.None);
        new BpmnGridLayoutEngine().ApplyLayout(graph);

        Assert.Equal(6, graph.Nodes.Count(n => !n.IsDummy));
        AssertNoOverlap(graph);
        foreach (var edge in graph.Edges.Where(e => e.Type == EdgeType.SequenceFlow))
            Assert.True(edge.Source.CenterX < edge.Target.CenterX, $"{edge.Source.Id} is not left of {edge.Target.Id}");
        // laid out without the notation's connectors, the map still comes back
        Assert.Equal(6, new BpmnAutoLayoutService(NullLogger<BpmnAutoLayoutService>.Instance).ApplyLayoutAsync(map, new()).Result.Nodes.Count);
    }

    [Fact]
    public void Removing_a_small_fragment_keeps_the_pool_node_it_links_to()
    {
        var pool = Guid.NewGuid();
        var map = Map("bpmn", [(pool.ToString(), "pool"), ("a", "start"), ("b", "task"), ("c", "end"), ("x", "task"), ("p1", "task")],
            ("a", "b"), ("b", "c"), ("x", "p1"));
        map.Steps.Single(s => s.Id == "p1").GroupId = pool;
        var graph = new BpmnGraphBuilder().BuildGraph(map);

        new WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization.RemoveSmallDisconnectedComponentsRule().Apply(new BpmnNormalizationContext(graph, null), CancellationToken.None);

        Assert.Null(graph.FindNode("x"));
        Assert.NotNull(graph.FindNode("p1"));
    }

    [Fact]
    public void Epc_chain_is_laid_out_top_to_bottom_by_EpcLayoutEngine()
    {
        var map = Map("epc",
            [("e1", "start"), ("f1", "function"), ("e2", "event"), ("f2", "function"), ("e3", "end")],
            ("e1", "f1"), ("f1", "e2"), ("e2", "f2"), ("f2", "e3"));
        var graph = new EpcGraphBuilder().BuildGraph(map, new BpmnLayoutConfig { FlowDirection = FlowDirection.TopToBottom });

        new EpcLayoutEngine().ApplyLayout(graph);

        AssertNoOverlap(graph);
        var chain = new[] { "e1", "f1", "e2", "f2", "e3" }.Select(id => graph.FindNode(id)!).ToList();
        for (var i = 1; i < chain.Count; i++)
            Assert.True(chain[i - 1].CenterY < chain[i].CenterY, $"{chain[i - 1].Id} is not above {chain[i].Id}");
    }

    [Fact]
    public void Alternation_rule_puts_an_event_between_two_functions()
    {
        var graph = new EpcGraphBuilder().BuildGraph(Map("epc",
            [("e1", "start"), ("f1", "function"), ("f2", "function"), ("e2", "end")],
            ("e1", "f1"), ("f1", "f2"), ("f2", "e2")));
        var f1 = graph.FindNode("f1")!;

        new EnsureEventFunctionAlternationRule().Apply(new EpcNormalizationContext(graph, null), CancellationToken.None);

        var between = Assert.Single(f1.OutgoingEdges).Target;
        Assert.True(EpcNodeClassifier.IsEvent(EpcNodeClassifier.Classify(between)));
        Assert.Equal("f2", Assert.Single(between.OutgoingEdges).Target.Id);
    }
}
