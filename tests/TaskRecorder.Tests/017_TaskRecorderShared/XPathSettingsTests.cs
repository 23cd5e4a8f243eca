using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Models.XPath;
using Xunit;

namespace TaskRecorder.Tests.TaskRecorderShared;

public class XPathSettingsTests
{
    [Fact]
    public void XPathParsesIntoNodesAndBack()
    {
        var settings = XPathSettings.TryParse(
            "/window[@Name='Main' and contains(@Class, 'btn')][2]//push_button[not(@Id='x')]", out var error);

        Assert.Null(error);
        Assert.Equal(["window", "node()", "push_button"], settings.Nodes.Select(n => n.Name));
        Assert.False(settings.Nodes[1].IsEnabled);
        var attributes = settings.Nodes[0].Attributes.Where(a => !a.IsPositionAttribute).ToList();
        Assert.Equal([XPathAttributeOperator.Equal, XPathAttributeOperator.Contains], attributes.Select(a => a.Operator));
        Assert.Equal("/window[@Name = 'Main' and contains(@Class, 'btn')][2]//push_button[@Id != 'x']", settings.XPath);
        Assert.Equal(settings.XPath, XPathSettings.TryParse(settings.XPath, out _).XPath);
    }

    [Fact]
    public void NotContainsIsWrittenAsNotOfContains()
    {
        var settings = XPathSettings.TryParse("/a[not(contains(text(), \"it's\"))]", out _);

        Assert.Equal(XPathAttributeOperator.NotContains, settings.Nodes[0].Attributes[1].Operator);
        Assert.Equal("/a[not(contains(text(), \"it's\"))]", settings.XPath);
    }

    [Theory]
    [InlineData("/a[@b='1' or @c='2']")]
    [InlineData("/a/following-sibling::b")]
    [InlineData("/a[")]
    public void UnsupportedOrBrokenXPathGivesError(string xpath)
    {
        Assert.Null(XPathSettings.TryParse(xpath, out var error));
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void ReconfigureTakesNewPositionAndDisablesChangedAttribute()
    {
        var settings = XPathSettings.TryParse("/a[@id='1' and @name='n'][2]", out _);

        settings.ReconfigureByXPath("/a[@id='1' and @name='m'][3]", withPositionUpdate: true);

        Assert.Equal("/a[@id = '1'][3]", settings.XPath);
        Assert.Throws<ArgumentException>(() => settings.ReconfigureByXPath("/b[@id='1']"));
    }
}
