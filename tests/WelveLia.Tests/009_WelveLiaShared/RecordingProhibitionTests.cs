using WelveLia.Shared.Constants;
using Xunit;

namespace WelveLia.Tests.Shared;

public class RecordingProhibitionTests
{
    // Only the predefined mode/setting pairs are valid: Tick records no keyboard, and unknown settings fail.
    [Theory]
    [InlineData("General.ShowNotifications", true)]
    [InlineData("Dialog.Screenshot", true)]
    [InlineData("Tick.CpuUsage", true)]
    [InlineData("Tick.KeyboardInput", false)]
    [InlineData("Dialog.Unknown", false)]
    public void IsValidProhibitionKey_AcceptsOnlyPredefinedPairs(string key, bool valid) =>
        Assert.Equal(valid, RecordingProhibitionChecker.IsValidProhibitionKey(RecordingRulesConstants.GetProhibitionObject(key)));
}
