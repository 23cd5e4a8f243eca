using System.Text.Json;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Models;
using TaskRecorder.Shared.Models.RecordingRules;
using Xunit;

namespace TaskRecorder.Tests.TaskRecorderShared;

public class SharedModelTests
{
    [Fact]
    public void WebHostMessagesCarryTheNumbersTheHostReads()
    {
        var register = JsonSerializer.Serialize(new WebHostSocketMessage { MessageType = WebHostMessageType.IntroduceSelf, InstanceId = "i", Data = "" });
        var data = JsonSerializer.Serialize(new WebHostSocketMessage { MessageType = WebHostMessageType.Data, InstanceId = "i", Data = "" });

        Assert.Contains("\"MessageType\":2", register);
        Assert.Contains("\"MessageType\":4", data);
    }

    [Fact]
    public void PolicyFilterFromServerJsonMatchesProcessNames()
    {
        var filter = JsonSerializer.Deserialize<ApplicationFilter>("""{"Operator":"StartsWith","StartsWith":"chrome"}""");

        Assert.True(filter.Match("Chrome.exe"));
        Assert.False(filter.Match("firefox"));
        Assert.False(new ApplicationFilter { Operator = PolicyFilterOperator.Equals }.Match("x"));
    }

    [Fact]
    public void LightRecordingNeedsBothLicenceFlags()
    {
        Assert.False(new TaskRecorderUnit { LicensedMode = LicensedMode.LightRecorderLicensed }.IsLightRecorderLicensedAndEnabled);
        Assert.True(new TaskRecorderUnit { LicensedMode = LicensedMode.LightRecorderLicensed | LicensedMode.LightRecorderEnabled }
            .IsLightRecorderLicensedAndEnabled);
    }

    [Fact]
    public void XPathInfoNamesApplicationWindowAndTarget()
    {
        var info = TaskRecorder.Shared.Parsers.XPathParser.ParseXPathInfo(
            "/application[@Name='gedit']/window[@Name='Doc']/panel/push_button[@Name='Save']");

        Assert.Equal(("gedit", "Doc", "Save", "push_button"),
            (info.ApplicationName, info.WindowName, info.TargetElementName, info.TargetElementType));
    }

    [Fact]
    public void ClickOnAnIconIsNamedByItsButton()
    {
        var click = TaskRecorder.Shared.Helpers.WebEventHelper.ProcessWebEvent(new TaskRecorder.Shared.Models.Events.WebUserEvent
        {
            FullHtml = "<html><body><div id='m'><button class='btn'><img src='x.png'></button></div></body></html>",
            XPath = "//img"
        });

        Assert.Equal(("button", ".btn", "btn"), (click.ControlType, click.ControlContent, click.NodeClass));
    }

    [Fact]
    public void ClickWithoutTextIdOrClassIsNamedByItsTagPath()
    {
        static string Content(string html) => TaskRecorder.Shared.Helpers.WebEventHelper.ProcessWebEvent(
            new TaskRecorder.Shared.Models.Events.WebUserEvent { FullHtml = html, XPath = "//i" }).ControlContent;

        Assert.Equal("#m span i", Content("<html><body><div id='m'><span><i></i></span></div></body></html>"));
        Assert.Equal("html body p i", Content("<html><body><p><i></i></p></body></html>"));
    }
}
