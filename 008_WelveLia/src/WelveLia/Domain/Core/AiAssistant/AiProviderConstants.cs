namespace WelveLia.Domain.Core.AiAssistant;

/// <summary>Facts about the AI providers the settings name (openai, ollama, 1bit, gigachat).</summary>
public static class AiProviderConstants
{
    /// <summary>Every provider but a local Ollama needs an API key.</summary>
    public static bool RequiresApiKey(string? provider) =>
        !string.Equals(provider, "ollama", StringComparison.OrdinalIgnoreCase);
}
