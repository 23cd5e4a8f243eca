/*
 * Holds AI runtime settings as an enabled flag plus separate completion and embedding provider
 * settings, each of which reports whether it has enough values to be used.
 */
using WelveLia.Domain.Core.AiAssistant;

namespace WelveLia.Application.Interfaces.Ai;

public class AiRuntimeSettings
{
    public bool Enabled { get; set; }
    public AiProviderSettings Completion { get; set; } = new();
    public AiProviderSettings Embedding { get; set; } = new();

    public bool IsCompletionConfigured  => Completion.IsConfigured;
    public bool IsEmbeddingConfigured => Embedding.IsConfigured;
}

public class AiProviderSettings
{
    public string? Provider { get; set; }
    public string? ModelId { get; set; }
    public string? Endpoint { get; set; }
    public string? ApiKey { get; set; }

    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? Scope { get; set; }

    /// <summary>
    /// Only the provider and endpoint are checked here, so a blank model id still counts as
    /// configured.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Provider) &&
        !string.IsNullOrWhiteSpace(Endpoint);

    /// <summary>
    /// A blank key passes only when AiProviderConstants.RequiresApiKey reports that this provider
    /// does not need one.
    /// </summary>
    public bool IsFullyConfigured =>
        IsConfigured &&
        !string.IsNullOrWhiteSpace(ModelId) &&
        (!AiProviderConstants.RequiresApiKey(Provider) || !string.IsNullOrWhiteSpace(ApiKey));
    public int? MaxOutputTokens { get; set; }
}
