namespace TaskRecorder.Core.Services;

/// <summary>
/// Key/value settings of the recorder (config.txt), with the server's URL under InstanceUrlSettingKey.
/// </summary>
public interface IConfigurationService
{
    string InstanceUrl { get; }
    string InstanceUrlSettingKey { get; }
    string GlobalConfigPath { get; }
    bool HasValue(string key);
    string? GetValueOrNull(string key);
    void SetValue(string key, string value, bool isGlobalFile);
    void ReloadInstanceUrl();
}
