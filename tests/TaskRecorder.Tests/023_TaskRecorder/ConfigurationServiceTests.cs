using TaskRecorder.Services;
using Xunit;

namespace TaskRecorder.Tests.Desktop;

/// <summary>
/// Runs with the app's tests: both set the current directory and the user's data folder.
/// </summary>
[Collection("Locator")]
public class ConfigurationServiceTests
{
    [Fact]
    public void UrlComesFromTheUserSettingsOverConfigTxt()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Environment.CurrentDirectory = dir;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        File.WriteAllText(Path.Combine(dir, "config.txt"), "http://global:1\n");
        var configuration = new ConfigurationService();
        Assert.Equal("http://global:1", configuration.InstanceUrl);
        Assert.False(configuration.HasValue("notificationDelay"));

        configuration.SetValue(configuration.InstanceUrlSettingKey, "http://user:2/?a=b", isGlobalFile: false);
        configuration.SetValue("notificationDelay", "30", isGlobalFile: false);
        Assert.Equal("http://global:1", configuration.InstanceUrl);
        configuration.ReloadInstanceUrl();

        Assert.Equal("http://user:2/?a=b", configuration.InstanceUrl);
        Assert.Equal("30", new ConfigurationService().GetValueOrNull("notificationDelay"));
    }
}
