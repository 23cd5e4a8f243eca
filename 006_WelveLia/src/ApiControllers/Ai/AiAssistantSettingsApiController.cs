/*
 * Serves the HTTP endpoints that read the AI assistant settings and test completion and embedding
 * providers before they are saved. Every setting comes from the single chatAi group that
 * ISettingsService returns, with one section for Completion and one for Embedding. If a validation
 * or model-list request has no API key, the controller reuses the stored key for that section, but
 * only when the request's endpoint matches the stored endpoint. Stored keys are decrypted through
 * CredentialsService before use. The read action returns the stored values with API keys blanked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using WelveLia.AI.Services;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.AiAssistant;
using WelveLia.Domain.Core.Settings.Enums;
using WelveLia.Infrastructure.Ai;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels.AiAssistant;
using WelveLia.Services.AiAssistant;
using WelveLia.Services.Core.AccessRules;
using WelveLia.Services.Interfaces;
using WelveLia.SerializationTypes;
using WelveLia.SerializationTypes.Responses;
using WelveLia.UserAuth;
using Setting = WelveLia.SerializationTypes.Setting;

namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// Routes are built from the class template and each ActionName, for example POST
/// api/v0/ai-assistant-settings/validate-completion. GetAvailableModels uses a "~" route, which
/// replaces the class template.
/// </summary>
[ApiController]
[CheckBlockedTokens]
[Authorize]
[Tags("AI Assistant Settings API")]
[Route("api/v0/ai-assistant-settings/[action]")]
public class AiAssistantSettingsApiController : ControllerBase
{
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ISettingsService _settingsService;
    private readonly IAiServiceFactory _aiServiceFactory;
    /// <summary>
    /// Used only by ReadStoredApiKeyAsync to turn the stored key value back into plain text.
    /// </summary>
    private readonly CredentialsService _credentialsService;

    /// <summary>
    /// These names are keys inside the chatAi group's Setting dictionary. They are used to read
    /// settings and to pick which section's key to fall back to.
    /// </summary>
    private const string CompletionSection = "Completion";
    private const string EmbeddingSection = "Embedding";
    /// <summary>
    /// Both messages go through the localizer. The first is returned as a 400 when no key can be
    /// resolved; the second is thrown when a stored key fails to decrypt.
    /// </summary>
    private const string ApiKeyNotFoundMessage = "API ключ не найден в сохранённых настройках";
    private const string ApiKeyUnreadableMessage = "Сохранённый API ключ не читается, проверка не выполнена";

    public AiAssistantSettingsApiController(
        IStringLocalizer<SharedResource> localizer,
        ISettingsService settingsService,
        IAiServiceFactory aiServiceFactory,
        CredentialsService credentialsService)
    {
        _localizer = localizer;
        _settingsService = settingsService;
        _aiServiceFactory = aiServiceFactory;
        _credentialsService = credentialsService;
    }

    /// <summary>
    /// Any entry that is missing gets a default: Provider "openai", Endpoint and ModelId empty,
    /// ApiKey null. Model is read from "ModelID". MaxOutputTokens is null when absent or not an
    /// integer, so "4096" gives 4096 and "abc" gives null.
    /// </summary>
    private static CompletionSettings ConvertToCompletionSettings(Setting settingGroup)
    {
        if (settingGroup?.Settings == null)
            return new CompletionSettings();

        return new CompletionSettings
        {
            Provider = settingGroup.Settings.TryGetValue("Provider", out var p) ? p.Value : "openai",
            Endpoint = settingGroup.Settings.TryGetValue("Endpoint", out var e) ? e.Value : string.Empty,
            ModelId = settingGroup.Settings.TryGetValue("ModelID", out var m) ? m.Value : string.Empty,
            ApiKey = settingGroup.Settings.TryGetValue("ApiKey", out var a) ? a.Value : null,
            MaxOutputTokens = settingGroup.Settings.TryGetValue("MaxOutputTokens", out var maxTokens) && int.TryParse(maxTokens.Value, out var parsedTokens) ? parsedTokens : null
        };
    }

    /// <summary>
    /// Embedding defaults differ from completion ones: Provider "TEI", and Endpoint and ModelId are
    /// null rather than empty.
    /// </summary>
    private static EmbeddingSettings ConvertToEmbeddingSettings(Setting settingGroup)
    {
        if (settingGroup?.Settings == null)
            return new EmbeddingSettings();

        return new EmbeddingSettings
        {
            Provider = settingGroup.Settings.TryGetValue("Provider", out var p) ? p.Value : "TEI",
            Endpoint = settingGroup.Settings.TryGetValue("Endpoint", out var e) ? e.Value : null,
            ModelId = settingGroup.Settings.TryGetValue("ModelID", out var m) ? m.Value : null,
            ApiKey = settingGroup.Settings.TryGetValue("ApiKey", out var a) ? a.Value : null
        };
    }


    /// <summary>
    /// Читает сохранённый (в базе зашифрованный) API ключ раздела настроек ИИ
    /// </summary>
    /// <returns>
    /// Расшифрованный ключ, либо <c>null</c> если ключ не сохранён.
    /// <exception cref="BusinessValidationException">Ключ сохранён, но не читается (нарушено шифрование)</exception>
    /// </returns>
    private async Task<string?> ReadStoredApiKeyAsync(string section, CancellationToken ct)
    {
        // The group is fetched again on every call, with no caching. One GetAvailableModels
        // request can therefore fetch it up to four times.
        var group = await _settingsService.GetSettingsByKeyAsync(SettingsKey.chatAi, ct);

        // Null is returned when the group, the section, its Settings, the ApiKey entry, or its
        // value is missing or empty. "!= true" also covers a null group, because null != true.
        if (group?.Setting.TryGetValue(section, out var providerSetting) != true
            || providerSetting?.Settings == null
            || !providerSetting.Settings.TryGetValue("ApiKey", out var keySetting)
            || string.IsNullOrEmpty(keySetting.Value))
            return null;

        // Any exception from decryption becomes a BusinessValidationException carrying a localized
        // message, so the raw decryption error does not propagate.
        try
        {
            return _credentialsService.DecryptCredential(keySetting.Value);
        }
        catch (Exception)
        {
            throw new BusinessValidationException(_localizer[ApiKeyUnreadableMessage]);
        }
    }

    /// <summary>
    /// Проверяет, совпадает ли endpoint с сохранённым в разделе настроек ИИ
    /// </summary>
    private async Task<bool> IsStoredEndpointAsync(string section, string? endpoint, CancellationToken ct)
    {
        var group = await _settingsService.GetSettingsByKeyAsync(SettingsKey.chatAi, ct);

        return group?.Setting.TryGetValue(section, out var providerSetting) == true
            && providerSetting?.Settings != null
            && providerSetting.Settings.TryGetValue("Endpoint", out var endpointSetting)
            && !string.IsNullOrEmpty(endpointSetting.Value)
            && string.Equals(endpointSetting.Value.TrimEnd('/'), endpoint?.TrimEnd('/'), StringComparison.Ordinal);
    }
    
    /// <summary>
    /// Валидация настроек провайдера LLM
    /// </summary>
    /// <param name="request">Данные для валидации</param>
    /// <param name="validationService">Сервис валидации</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Результат валидации</returns>
    /// <remarks>
    /// При пустом ключе и сохранённом ранее endpoint проверка выполняется с ключом, сохранённым ранее
    /// </remarks>
    [BaseLicensedResource]
    [HttpPost]
    [ActionName("validate-completion")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> ValidateCompletionProvider(
        [FromBody] ValidateCompletionRequest request,
        [FromServices] IAiAssistantValidationService validationService,
        CancellationToken ct = default)
    {
        var apiKey = request.ApiKey;

        // Only "ollama" is exempt from the key check. Every other value, including an unknown or
        // null provider, must produce a key first. So an unknown provider without a key gets the
        // key-not-found error before reaching the switch.
        if (!string.Equals(request.Provider, "ollama", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(apiKey))
        {
            // The stored key is used only if the endpoint matches. Otherwise apiKey stays empty
            // and the request fails on the next check.
            if (await IsStoredEndpointAsync(CompletionSection, request.Endpoint, ct))
                apiKey = await ReadStoredApiKeyAsync(CompletionSection, ct);
            if (string.IsNullOrEmpty(apiKey))
                return BadRequest(new ErrorResponse(_localizer[ApiKeyNotFoundMessage]));
        }

        // The provider is matched in lower case, so "OpenAI" selects the openai branch. A null
        // provider falls to default.
        switch (request.Provider?.ToLowerInvariant())
        {
            case "openai":
                await validationService.ValidateOpenAIConnectionAsync(request.Endpoint, apiKey, request.ModelId, ct);
                break;
            case "ollama":
                // Ollama is validated without any key, even when one was supplied.
                await validationService.ValidateOllamaConnectionAsync(request.Endpoint, request.ModelId, ct);
                break;
            case "1bit":
                await validationService.ValidateOneBitConnectionAsync(request.Endpoint, apiKey, request.ModelId, ct);
                break;
            default:
                return BadRequest(new ErrorResponse($"Unknown provider: {request.Provider}"));
        }

        // Reaching this line means the chosen validation call returned without throwing. The
        // response is 200 with no body.
        return Ok();
    }

    /// <summary>
    /// Запрашивает у провайдера список доступных моделей
    /// </summary>
    /// <param name="provider">Провайдер: openai, ollama, 1bit</param>
    /// <param name="endpoint">Endpoint провайдера</param>
    /// <param name="apiKey">API ключ (опционально). При пустом значении и сохранённом endpoint используется ключ, сохранённый ранее для раздела (<c>source</c>)</param>
    /// <param name="source">Раздел настроек для подстановки сохранённого ключа: completion | embedding</param>
    /// <param name="validationService">Сервис валидации</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Список идентификаторов моделей</returns>
    [BaseLicensedResource]
    [HttpGet("~/api/v0/ai-assistant-settings/models/{provider}")]
    [ProducesResponseType(typeof(List<string>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetAvailableModels(
        [FromRoute] string provider,
        [FromQuery][Required] string endpoint,
        [FromQuery] string? apiKey,
        [FromQuery] string? source,
        [FromServices] IAiAssistantValidationService validationService,
        CancellationToken ct = default)
    {
        // The provider is lowered once, and the same value feeds RequiresApiKey and the switch
        // below.
        var providerLower = provider.ToLowerInvariant();
        var requiresApiKey = AiProviderConstants.RequiresApiKey(providerLower);
        var resolvedApiKey = apiKey;

        // A key passed in the query is used as-is, with no check against the stored endpoint.
        if (string.IsNullOrEmpty(resolvedApiKey) && requiresApiKey)
        {
            // source is compared exactly. "Embedding", null, or any other value selects the
            // completion section.
            var isEmbedding = source == "embedding";
            // если в настройках embedding ключ не задан, а задан completion, то нужно подтянуть его
            var section = isEmbedding ? EmbeddingSection : CompletionSection;
            resolvedApiKey = await IsStoredEndpointAsync(section, endpoint, ct)
                ? await ReadStoredApiKeyAsync(section, ct)
                : null;

            // This is the embedding fallback. If source=embedding, the embedding section has no
            // usable key, and the completion section stores the same endpoint with a key, then the
            // completion key is used. Each section's endpoint is checked on its own.
            if (string.IsNullOrEmpty(resolvedApiKey) && isEmbedding
                && await IsStoredEndpointAsync(CompletionSection, endpoint, ct))
            {
                resolvedApiKey = await ReadStoredApiKeyAsync(CompletionSection, ct);
            }

            // A provider that needs a key gets a 400 only after both the requested section and,
            // for embedding, the completion section have been tried.
            if (string.IsNullOrEmpty(resolvedApiKey))
                return BadRequest(new ErrorResponse(_localizer[ApiKeyNotFoundMessage]));
        }

        // "?? string.Empty" matters only when the provider does not require a key and none was
        // given, so the service receives "" instead of null.
        var models = providerLower switch
        {
            "openai" => await validationService.GetOpenAIModelsAsync(
                endpoint, resolvedApiKey ?? string.Empty, ct),

            "ollama" => await validationService.GetOllamaModelsAsync(endpoint, ct),

            "1bit" => await validationService.GetOneBitModelsAsync(
                endpoint, resolvedApiKey ?? string.Empty, ct),

            _ => throw new Exception($"Unknown provider: {provider}")
        };

        return Ok(models);
    }

    /// <summary>
    /// Валидация подключения embedding-провайдера
    /// </summary>
    [BaseLicensedResource]
    [HttpPost]
    [ActionName("validate-embedding")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> ValidateEmbeddingProvider(
        [FromBody] ValidateEmbeddingRequest request,
        [FromServices] IAiAssistantValidationService validationService,
        CancellationToken ct = default)
    {
        // Unlike completion validation, a missing key is not rejected here. A null or empty key is
        // passed to the service, which handles it per provider.
        var apiKey = request.ApiKey;
        // Only the embedding section is consulted. There is no completion-key fallback here,
        // unlike GetAvailableModels.
        if (string.IsNullOrEmpty(apiKey) && await IsStoredEndpointAsync(EmbeddingSection, request.Endpoint, ct))
        {
            apiKey = await ReadStoredApiKeyAsync(EmbeddingSection, ct);
        }

        // The provider string is passed through unchanged. Choosing among providers is left to the
        // validation service.
        await validationService.ValidateEmbeddingProviderAsync(
            request.Provider, request.Endpoint, apiKey, request.ModelId, ct);

        // Success returns 204, whereas completion validation returns 200.
        return NoContent();
    }

    /// <summary>
    /// Проверка инфраструктуры ИИ
    /// </summary>
    [BaseLicensedResource]
    [HttpGet]
    [ActionName("check-infrastructure")]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status422UnprocessableEntity)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> CheckInfrastructure(
        [FromServices] IAiAssistantValidationService validationService,
        CancellationToken ct = default)
    {
        // The request carries no input; the service performs the whole check. A 204 means it
        // returned without throwing.
        await validationService.CheckAiInfrastructureAsync(ct);
        return NoContent();
    }
    
    /// <summary>
    /// Получение текущих настроек ИИ-Ассистента
    /// </summary>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Текущие настройки</returns>
    /// <remarks>
    /// ApiKey в ответе очищен по соображениям безопасности
    /// </remarks>
    [BaseLicensedResource]
    [HttpGet]
    [ActionName("get")]
    [ProducesResponseType(typeof(AiAssistantSettings), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetSettings(
        CancellationToken ct = default)
    {
        var settings = await _settingsService.GetSettingsByKeyAsync(SettingsKey.chatAi, ct);

        if (settings == null)
        {
            // With no stored group, only Enabled is set explicitly. The nested sections keep
            // whatever defaults AiAssistantSettings gives them.
            return Ok(new AiAssistantSettings { Enabled = false });
        }

        // Enabled is true only when the entry exists and its text parses as true. A section
        // missing from the group becomes a default-constructed settings object.
        var result = new AiAssistantSettings
        {
            Enabled = settings.Setting.TryGetValue("Enabled", out var enabled) && bool.Parse(enabled.Value),
            Completion = settings.Setting.TryGetValue(CompletionSection, out var comp)
                ? ConvertToCompletionSettings(comp)
                : new CompletionSettings(),
            Embedding = settings.Setting.TryGetValue(EmbeddingSection, out var embed)
                ? ConvertToEmbeddingSettings(embed)
                : new EmbeddingSettings()
        };

        // Очистка ключей для безопасности
        if (!string.IsNullOrEmpty(result.Completion.ApiKey))
        {
            // A stored key becomes an empty string, while a missing key stays null. The stored key
            // value is never returned by this action.
            result.Completion.ApiKey = string.Empty;
        }

        if (!string.IsNullOrEmpty(result.Embedding.ApiKey))
        {
            // The embedding key is blanked the same way, independently of the completion key.
            result.Embedding.ApiKey = string.Empty;
        }

        // The response reflects stored values after conversion defaults are applied, not the raw
        // setting entries.
        return Ok(result);
    }
}
