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
}
