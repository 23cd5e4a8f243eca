using WelveLia.RpaTools;
using WelveLia.Shared.Enums;
using WelveLia.Shared.TaskMining;
using Xunit;

namespace WelveLia.Tests.RpaTools;

public class ScriptBuilderTests
{
    private static readonly DateTime T0 = new(2026, 1, 1);

    private static List<BaseUserEvent> Events() =>
    [
        new() { EventTime = T0.AddSeconds(2), EventType = EventType.TypeInto, ControlType = "edit", ControlContent = "a\"b\n", XPath = "/w/edit" },
        new() { EventTime = T0, EventType = EventType.LeftClick, ControlType = "button", ControlContent = "OK", XPath = "/w/\"ok\"" },
        new() { EventTime = T0.AddSeconds(1), EventType = EventType.LeftDblClick, ControlType = "list", ControlContent = "Row", XPath = "/w/list" },
    ];

    [Fact]
    public void ThreeUserEvents_GiveThreeStepsInTimeOrder()
    {
        var script = new ScriptBuilder().WithName("s").WithUserEvents(Events()).Build();

        var steps = script.Logic.Childs;
        Assert.Equal(3, steps.Count);
        Assert.All(steps, s => Assert.Equal(script.Logic.Id, s.Parent.Ref));
        Assert.Equal(["Activities.Desktop.ClickElement", "Activities.Desktop.ClickElement", "Activities.Desktop.EnterTextElement"],
            steps.Select(s => s.ActivityFullName));
        Assert.Equal("LeftClick \"OK\"", steps[0].Text);
        Assert.Equal("@\"/w/\"\"ok\"\"\"", steps[0].PropertyValues[0].Expression);
        Assert.Equal("Left", steps[0].PropertyValues[1].Value.Content);
        Assert.Equal("Double", steps[1].PropertyValues[1].Value.Content);
        Assert.Equal(0, steps[2].SelectedOptionId);
        Assert.Equal("Text", steps[2].PropertyValues[1].PropertyName);
        Assert.Equal("\"a\\\"b\\n\"", steps[2].PropertyValues[1].Expression);
    }

    [Fact]
    public void AddDelay_PutsAWaitBeforeEachStep_WithTranslatedTitles()
    {
        var translations = new Dictionary<string, string> { ["Delay"] = "Wait for {0}", ["LeftClick"] = "Click on" };

        var steps = new ScriptBuilder()
            .WithUserEvents(Events(), new GenerationActionsArgs { AddDelay = true }, translations)
            .Build().Logic.Childs;

        Assert.Equal(6, steps.Count);
        Assert.Equal("Activities.Desktop.WaitWhileUIElement", steps[0].ActivityFullName);
        Assert.Equal("Wait for button", steps[0].Text);
        Assert.Equal(steps[1].PropertyValues[0].Expression, steps[0].PropertyValues[0].Expression);
        Assert.Equal("Click on \"OK\"", steps[1].Text);
        Assert.Equal("LeftDblClick \"Row\"", steps[3].Text);
    }
}
