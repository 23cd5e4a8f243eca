/*
 * Login page settings written to JSON: OpenID connectors, AD authentication flag, slider
 * visibility, sign-up flag and first license upload flag, grouped in small nested view models.
 */
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.Settings;

public class LoginPageSettingsViewModel
{
    [JsonPropertyName("openid")]
    public List<LoginOpenIdConnectorViewModel>? OpenIdSettings { get; set; }

    [JsonPropertyName("ad")]
    public AdSettingsViewModel? AdSettings { get; set; }

    [JsonPropertyName("slider")]
    public SliderSettingsViewModel? SliderSettings { get; set; }

    [JsonPropertyName("signUpEnabled")]
    public bool SignUpEnabled { get; set; }

    /// <summary>
    /// No JsonPropertyName here, so its JSON name follows the serializer's naming policy.
    /// </summary>
    public bool AllowFirstLicenseUpload { get; set; }
}

public class AdSettingsViewModel
{
    [JsonPropertyName("useAdAuth")]
    public bool UseAdAuth { get; set; }
}

public class SliderSettingsViewModel
{
    /// <summary>
    /// JSON key "enabled" maps to IsDisplayed, so the names differ.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool IsDisplayed { get; set; }
}

public sealed class LoginOpenIdConnectorViewModel
{
    /// <summary>
    /// Required init properties must all be set when the connector is created.
    /// </summary>
    public required int Id { get; init; }

    public required string Name { get; init; }

    public required bool UseForceRedirect { get; init; }
}
