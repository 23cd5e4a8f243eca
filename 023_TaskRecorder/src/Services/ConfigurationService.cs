using TaskRecorder.Core.Services;

namespace TaskRecorder.Services;

/// <summary>
/// The global config.txt in the current directory holds the server's URL alone; the user's settings file
/// holds key=value lines and wins over it.
/// </summary>
public class ConfigurationService : IConfigurationService
{
    private readonly string _userPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "TaskRecorder", "settings.txt");

    public ConfigurationService() => ReloadInstanceUrl();

    public string InstanceUrl { get; private set; } = "";
    public string InstanceUrlSettingKey => "instanceUrl";
    public string GlobalConfigPath => Path.Combine(Environment.CurrentDirectory, "config.txt");

    public bool HasValue(string key) => GetValueOrNull(key) != null;

    public string? GetValueOrNull(string key) => ReadUserValues().GetValueOrDefault(key);

    public void SetValue(string key, string value, bool isGlobalFile)
    {
        if (isGlobalFile)
        {
            File.WriteAllText(GlobalConfigPath, value);
            return;
        }

        var values = ReadUserValues();
        values[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(_userPath)!);
        File.WriteAllLines(_userPath, values.Select(x => x.Key + "=" + x.Value));
    }

    public void ReloadInstanceUrl() => InstanceUrl = GetValueOrNull(InstanceUrlSettingKey)
        ?? (File.Exists(GlobalConfigPath) ? File.ReadAllText(GlobalConfigPath).Trim() : "");

    private Dictionary<string, string> ReadUserValues() => !File.Exists(_userPath)
        ? new()
        : File.ReadAllLines(_userPath).Where(x => x.Contains('='))
            .Select(x => x.Split('=', 2)).ToDictionary(x => x[0].Trim(), x => x[1].Trim());
}
