namespace WelveLia.Domain.Core.AiAssistant;

public static class AiProviderConstants
{
    /// <summary>
    /// Local servers (Ollama, LM Studio) take no key and GigaChat signs in with ClientId and
    /// ClientSecret; OpenAI and other providers need an API key. Case is ignored.
    /// </summary>
    public static bool RequiresApiKey(string? provider) =>
        provider?.ToLowerInvariant() is not ("ollama" or "lmstudio" or "gigachat");
}
