/*
 * Reads the chatAi system settings entry and turns its string-keyed values into runtime AI
 * settings with separate completion and embedding provider blocks. GetAiSettingsAsync returns null
 * when the entry is missing, and IsAiEnabledAsync builds on it, so both see the same stored data.
 * ApiKey and ClientSecret are passed through CredentialsService for decryption, while the other
 * values are copied as stored. A key that is missing, empty or fails to parse leaves the matching
 * property at the value it had when the object was created.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.Ai;
using WelveLia.Domain.Core.Settings.Enums;
using WelveLia.SerializationTypes;
using WelveLia.Services.Core.AccessRules;
using WelveLia.Services.Interfaces;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Серверная реализация IAiSettingsProvider.
/// </summary>
public class AiSettingsProvider : IAiSettingsProvider
{
    private readonly ISettingsService _settingsService;
    private readonly CredentialsService _credentialsService;
    private readonly ILogger<AiSettingsProvider> _logger;

    public AiSettingsProvider(
        ISettingsService settingsService,
        CredentialsService credentialsService,
        ILogger<AiSettingsProvider> logger)
    {
        _settingsService = settingsService;
        _credentialsService = credentialsService;
        _logger = logger;
    }

    /// <summary>
    /// Возвращает runtime-настройки AI из настроек системы.
    /// </summary>
    public async Task<AiRuntimeSettings?> GetAiSettingsAsync(CancellationToken ct = default)
    {
        var aiSettings = await _settingsService.GetSettingsByKeyAsync(SettingsKey.chatAi, ct);

        if (aiSettings == null)
        {
            return null;
        }

        var config = new AiRuntimeSettings();

        // bool.TryParse ignores case, so "True" and "false" are both read. A value such as "yes"
        // is ignored, and Enabled keeps its initial value.
        if (aiSettings.Setting.TryGetValue("Enabled", out var enabledSetting)
            && bool.TryParse(enabledSetting.Value, out var enabled))
        {
            config.Enabled = enabled;
        }

        // Completion and Embedding are nested groups. Only their inner Settings dictionary is
        // mapped, so a group without one leaves that provider block unset.
        if (aiSettings.Setting.TryGetValue("Completion", out var completionSetting)
            && completionSetting.Settings != null)
        {
            config.Completion = MapToProviderSettings(completionSetting.Settings);
        }

        if (aiSettings.Setting.TryGetValue("Embedding", out var embeddingSetting)
            && embeddingSetting.Settings != null)
        {
            config.Embedding = MapToProviderSettings(embeddingSetting.Settings);
        }        

        return config;
    }
    

    /// <summary>
    /// Возвращает включён ли AI-функционал.
    /// </summary>
    public async Task<bool> IsAiEnabledAsync(CancellationToken ct = default)
    {
        var config = await GetAiSettingsAsync(ct);
        // A missing settings entry gives false. Otherwise the result is whatever Enabled holds
        // after the parsing above.
        return config?.Enabled ?? false;
    }

    /// <summary>
    /// Маппит словарь Setting в AiProviderSettings.
    /// </summary>
    private AiProviderSettings MapToProviderSettings(Dictionary<string, Setting> settings)
    {
        var config = new AiProviderSettings();

        if (settings.TryGetValue("Provider", out var providerSetting))
        {
            config.Provider = providerSetting.Value;
        }

        if (settings.TryGetValue("ModelID", out var modelSetting))
        {
            config.ModelId = modelSetting.Value;
        }

        if (settings.TryGetValue("Endpoint", out var endpointSetting))
        {
            config.Endpoint = endpointSetting.Value;
        }

        // An empty stored ApiKey is skipped rather than decrypted.
        if (settings.TryGetValue("ApiKey", out var apiKeySetting))
        {
            if (!string.IsNullOrEmpty(apiKeySetting.Value))
            {
                config.ApiKey = _credentialsService.DecryptCredential(apiKeySetting.Value);
            }
        }

        // GigaChat OAuth параметры.
        if (settings.TryGetValue("ClientId", out var clientIdSetting))
        {
            if (!string.IsNullOrEmpty(clientIdSetting.Value))
            {
                config.ClientId = clientIdSetting.Value;
            }
        }

        if (settings.TryGetValue("ClientSecret", out var clientSecretSetting))
        {
            if (!string.IsNullOrEmpty(clientSecretSetting.Value))
            {
                config.ClientSecret = _credentialsService.DecryptCredential(clientSecretSetting.Value);
            }
        }

        if (settings.TryGetValue("Scope", out var scopeSetting))
        {
            if (!string.IsNullOrEmpty(scopeSetting.Value))
            {
                config.Scope = scopeSetting.Value;
            }
        }
 
        // The value must parse as an int. For example, "4096" becomes 4096, while "4k" is ignored
        // and the property stays unchanged.
        if (settings.TryGetValue("MaxOutputTokens", out var maxOutputTokensSetting)
            && !string.IsNullOrEmpty(maxOutputTokensSetting.Value)
            && int.TryParse(maxOutputTokensSetting.Value, out var maxOutputTokens))
        {
            config.MaxOutputTokens = maxOutputTokens;
        }

        return config;
    }
}
