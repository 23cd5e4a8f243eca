using WelveLia.Shared.Constants;
using WelveLia.Shared.Constants.NotationElements;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Interfaces;
using Xunit;

namespace WelveLia.Tests.WelveLiaShared;

public class NotationTests
{
    private record Node(string Id, List<Node>? Children = null);

    private class Style : INodeStyle
    {
        public string TextColor { get; set; } = "black";
        public string FillColor { get; set; } = "white";
        public bool BorderDashed { get; set; }
        public string BorderColor { get; set; } = "black";
        public int FontSize { get; set; } = 14;
    }

    [Fact]
    public void Flatten_walks_depth_first_in_order()
    {
        Node[] roots = [new("a", [new("b", [new("c")]), new("d")]), new("e")];

        Assert.Equal("abcde", string.Concat(roots.Flatten(n => n.Children ?? []).Select(n => n.Id)));
    }

    [Fact]
    public void GetStyle_colours_epc_elements_on_a_copy_and_leaves_others_alone()
    {
        var style = new Style { FontSize = 20 };

        var activity = DefaultShapeSettings.GetStyle("epc", "activity", style);

        Assert.NotSame(style, activity);
        Assert.IsType<Style>(activity);
        Assert.Equal(("#f2a541", "white", 20), (activity.FillColor, activity.BorderColor, activity.FontSize));
        Assert.Equal("white", style.FillColor);
        Assert.Same(style, DefaultShapeSettings.GetStyle("bpmn", "activity", style));
    }

    [Fact]
    public void Sizes_follow_notation_and_element_sets()
    {
        var task = BpmnElements.TaskElements.First();

        Assert.Equal((160, 100), DefaultShapeSettings.GetSize("BPMN", task));
        Assert.Equal((300, 60), DefaultShapeSettings.GetMinimalSize("bpmn", "horizontalRoad"));
        Assert.Throws<ArgumentOutOfRangeException>(() => DefaultShapeSettings.GetSize("c4", "nope"));
        Assert.Contains(BpmnElements.SubProcesses.SUB_PROCESS_COLLAPSED, (IEnumerable<string>)NotationsElements.CanHaveChildProcesses);
    }

    [Fact]
    public void Notation_rule_tables_build_and_merge_rule_types()
    {
        var placement = NotationRules.GetNodePlacementRules();
        var connections = NotationRules.GetConnectionRules();

        var boundary = placement["boundary_event_none"];
        Assert.Equal(EventFunction.BoundaryInterrupting, boundary.Options!.EventFunction);
        Assert.Contains(NotationRuleType.BoundaryEventMustBeExplicitlyDefined, boundary.Rules!);
        Assert.True(placement["group_none"].IsExternalPlacementAllowed);
        Assert.All(connections["inputData"].AllowedTargetTypes!, r => Assert.Equal(ConnectionType.Association, r.Type));
    }
}
