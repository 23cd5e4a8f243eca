using System.Text.Json.Serialization;

namespace WelveLia.SerializationTypes;

/// <summary>
/// One settings group as stored in the Value of a Settings row: <c>{"settings": {key: setting}}</c>.
/// </summary>
public class Settings
{
    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonPropertyName("settings")]
    public Dictionary<string, Setting> Setting { get; set; } = new();
}

/// <summary>
/// One stored setting. Every value is kept as a string ("true", "5000"); <see cref="Type"/> says how
/// the client shows it ("bool", "number", "password", …); nested settings and choices are optional.
/// </summary>
public class Setting
{
    [JsonPropertyName("type")] public string Type { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; }
    [JsonPropertyName("description")] public string Description { get; set; }
    [JsonPropertyName("value")] public string Value { get; set; }
    [JsonPropertyName("min")] public string Min { get; set; }
    [JsonPropertyName("max")] public string Max { get; set; }
    [JsonPropertyName("isOptional")] public string IsOptional { get; set; }
    [JsonPropertyName("isMulti")] public string IsMulti { get; set; }
    [JsonPropertyName("isRemoteSource")] public string IsRemoteSource { get; set; }
    [JsonPropertyName("options")] public List<SettingOption> Options { get; set; }
    [JsonPropertyName("settings")] public Dictionary<string, Setting> Settings { get; set; }
}

/// <summary>A choice of a setting; <see cref="IsSelected"/> is "true" or "false".</summary>
public class SettingOption
{
    [JsonPropertyName("value")] public string Value { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; }
    [JsonPropertyName("isSelected")] public string IsSelected { get; set; }
}
