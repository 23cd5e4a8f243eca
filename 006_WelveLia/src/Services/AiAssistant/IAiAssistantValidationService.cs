/*
 * Contract for validating AI provider connections and fetching their model lists as strings.
 * OpenAI, Ollama and OneBit each get a validate method and a list method, and only the Ollama
 * methods omit an API key.
 */
namespace WelveLia.Services.AiAssistant;

public interface IAiAssistantValidationService
{
    Task ValidateOpenAIConnectionAsync(string endpoint, string apiKey, string modelId, CancellationToken ct = default);
    Task ValidateOllamaConnectionAsync(string endpoint, string modelId, CancellationToken ct = default);
    Task ValidateOneBitConnectionAsync(string endpoint, string apiKey, string modelId, CancellationToken ct = default);
    Task<List<string>> GetOpenAIModelsAsync(string endpoint, string apiKey, CancellationToken ct = default);
    Task<List<string>> GetOllamaModelsAsync(string endpoint, CancellationToken ct = default);
    Task<List<string>> GetOneBitModelsAsync(string endpoint, string apiKey, CancellationToken ct = default);
    /// <summary>
    /// The provider is chosen here by its string name, and the endpoint and key may be null.
    /// </summary>
    Task ValidateEmbeddingProviderAsync(string provider, string? endpoint, string? apiKey, string modelId, CancellationToken ct = default);
    Task CheckAiInfrastructureAsync(CancellationToken ct = default);
}
