/*
 * Checks that configured AI back ends can be reached and offer the requested model, and that the
 * AI database has the extension named vector installed. Each HTTP method creates its own client
 * from the factory, trims trailing slashes from the endpoint, appends a fixed path, and sends a
 * GET. A non-success status becomes a BusinessValidationException. The validators then search the
 * deserialized model list for the requested id, while the Get methods return the ids.
 * ValidateEmbeddingProviderAsync picks one of these checks from the provider name, and
 * CheckAiInfrastructureAsync queries PostgreSQL directly.
 */
using System.Text.Json;
using System.Net.Http.Headers;
using WelveLia.Application.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Npgsql;

namespace WelveLia.Services.AiAssistant;

public class AiAssistantValidationService : IAiAssistantValidationService
{
    /// <summary>
    /// A new client is created from this factory on every call, so the bearer header each method
    /// adds stays on that client instance.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Used only for the infrastructure messages; the HTTP checks throw with fixed English text.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizer;

    public AiAssistantValidationService(IHttpClientFactory httpClientFactory, IConfiguration configuration, IStringLocalizer<SharedResource> localizer)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _localizer = localizer;
    }

    public async Task ValidateOpenAIConnectionAsync(string endpoint, string apiKey, string modelId, CancellationToken ct = default)
    {
        var httpClient = _httpClientFactory.CreateClient();
        // The key is not checked here; ValidateEmbeddingProviderAsync rejects blank keys before
        // calling this method.
        httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
        
        var modelsEndpoint = endpoint.TrimEnd('/') + "/models";
        var response = await httpClient.GetAsync(modelsEndpoint, ct);
        
        if (!response.IsSuccessStatusCode)
        {
            // The response body is added to the message so the provider's own error text reaches
            // the caller.
            var errorContent = await response.Content.ReadAsStringAsync(ct);
            throw new BusinessValidationException($"Failed to connect to OpenAI: {response.StatusCode} - {errorContent}");
        }

        var content = await response.Content.ReadAsStringAsync(ct);
        // A body of "null" gives a null result, which the next check treats as a missing model.
        // Malformed JSON throws JsonException, which is not wrapped.
        var modelsResponse = JsonSerializer.Deserialize<OpenAIModelsResponse>(content);
        
        // A missing or null "data" array fails the same way as an absent model id.
        if (modelsResponse?.Data == null || !modelsResponse.Data.Any(m => m.Id == modelId))
        {
            throw new BusinessValidationException($"Model '{modelId}' not found in available models");
        }
    }

    /// <summary>
    /// Sends no authorization header and reads the model list from /api/tags. A success status
    /// alone is not enough: the named model must also be listed.
    /// </summary>
    public async Task ValidateOllamaConnectionAsync(string endpoint, string modelId, CancellationToken ct = default)
    {
        var httpClient = _httpClientFactory.CreateClient();
        var modelsEndpoint = endpoint.TrimEnd('/') + "/api/tags";
        
        var response = await httpClient.GetAsync(modelsEndpoint, ct);
        
        if (!response.IsSuccessStatusCode)
        {
            // Unlike the OpenAI and 1Bit checks, the error body is not included here.
            throw new BusinessValidationException($"Failed to connect to Ollama: {response.StatusCode}");
        }

        var content = await response.Content.ReadAsStringAsync(ct);
        var modelsResponse = JsonSerializer.Deserialize<OllamaModelsResponse>(content);
        
        // Matches the requested id against each entry's "name" field.
        if (modelsResponse?.Models == null || !modelsResponse.Models.Any(m => m.Name == modelId))
        {
            throw new BusinessValidationException($"Model '{modelId}' not found in Ollama");
        }
    }

    /// <summary>
    /// Works like ValidateOpenAIConnectionAsync, except that a null or empty modelId skips the
    /// model lookup.
    /// </summary>
    public async Task ValidateOneBitConnectionAsync(string endpoint, string apiKey, string modelId, CancellationToken ct = default)
    {
        var httpClient = _httpClientFactory.CreateClient();
        httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
        
        var modelsEndpoint = endpoint.TrimEnd('/') + "/models";
        var response = await httpClient.GetAsync(modelsEndpoint, ct);
        
        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync(ct);
            throw new BusinessValidationException($"Failed to connect to 1Bit: {response.StatusCode} - {errorContent}");
        }

        var content = await response.Content.ReadAsStringAsync(ct);
        var modelsResponse = System.Text.Json.JsonSerializer.Deserialize<OneBitModelsResponse>(content);
        
        // A null Data array always fails, even when no model is requested. An empty modelId with
        // an empty list passes. A whitespace id such as " " is still looked up and will fail
        // unless a model has exactly that id.
        if (modelsResponse?.Data == null || 
            (!string.IsNullOrEmpty(modelId) && !modelsResponse.Data.Any(m => m.Id == modelId)))
        {
            throw new BusinessValidationException($"Model '{modelId}' not found in 1Bit models");
        }
    }

    /// <summary>
    /// Only a non-success status throws. A missing "data" array gives an empty list, so callers
    /// cannot tell "no models" apart from "no list". Ids keep the order the server sent them in.
    /// </summary>
    public async Task<List<string>> GetOpenAIModelsAsync(string endpoint, string apiKey, CancellationToken ct = default)
    {
        var httpClient = _httpClientFactory.CreateClient();
        httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
        
        var modelsEndpoint = endpoint.TrimEnd('/') + "/models";
        var response = await httpClient.GetAsync(modelsEndpoint, ct);
        
        if (!response.IsSuccessStatusCode)
        {
            throw new BusinessValidationException($"Failed to get OpenAI models: {response.StatusCode}");
        }

        var content = await response.Content.ReadAsStringAsync(ct);
        var modelsResponse = JsonSerializer.Deserialize<OpenAIModelsResponse>(content);
        // The ?. on Data together with ?? turns both a null response and a null array into a new
        // empty list.
        return modelsResponse?.Data?.Select(m => m.Id).ToList() ?? new List<string>();
    }

    public async Task<List<string>> GetOllamaModelsAsync(string endpoint, CancellationToken ct = default)
    {
        var httpClient = _httpClientFactory.CreateClient();
        var modelsEndpoint = endpoint.TrimEnd('/') + "/api/tags";
        
        var response = await httpClient.GetAsync(modelsEndpoint, ct);
        
        if (!response.IsSuccessStatusCode)
        {
            throw new BusinessValidationException($"Failed to get Ollama models: {response.StatusCode}");
        }

        var content = await response.Content.ReadAsStringAsync(ct);
        var modelsResponse = JsonSerializer.Deserialize<OllamaModelsResponse>(content);
        // Returns each model's "name" field, the same field the Ollama validator matches on.
        return modelsResponse?.Models?.Select(m => m.Name).ToList() ?? new List<string>();
    }

    public async Task<List<string>> GetOneBitModelsAsync(string endpoint, string apiKey, CancellationToken ct = default)
    {
        var httpClient = _httpClientFactory.CreateClient();
        httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {apiKey}");
        
        var modelsEndpoint = endpoint.TrimEnd('/') + "/models";
        var response = await httpClient.GetAsync(modelsEndpoint, ct);
        
        if (!response.IsSuccessStatusCode)
        {
            throw new BusinessValidationException($"Failed to get 1Bit models: {response.StatusCode}");
        }

        var content = await response.Content.ReadAsStringAsync(ct);
        var modelsResponse = System.Text.Json.JsonSerializer.Deserialize<OneBitModelsResponse>(content);
        return modelsResponse?.Data?.Select(m => m.Id).ToList() ?? new List<string>();
    }

    /// <summary>
    /// ToLowerInvariant makes "OpenAI", "OPENAI" and "openai" equivalent. A null provider throws
    /// NullReferenceException before any case is chosen.
    /// </summary>
    public async Task ValidateEmbeddingProviderAsync(string provider, string endpoint, string apiKey, string modelId, CancellationToken ct = default)
    {
        switch (provider.ToLowerInvariant())
        {
            case "tei":
                if (string.IsNullOrWhiteSpace(endpoint))
                {
                    throw new BusinessValidationException("TEI endpoint is required");
                }
                // TEI has dynamic model loading, just validate endpoint is reachable
                var httpClient = _httpClientFactory.CreateClient();
                // Sends a GET to the endpoint itself with no path appended. apiKey and modelId are
                // ignored for TEI.
                var response = await httpClient.GetAsync(endpoint.TrimEnd('/'), ct);
                if (!response.IsSuccessStatusCode)
                {
                    throw new BusinessValidationException($"TEI endpoint is not accessible: {response.StatusCode}");
                }
                break;

            case "openai":
                // Unlike 1Bit, OpenAI needs a model id, because ValidateOpenAIConnectionAsync
                // always searches for one.
                if (string.IsNullOrWhiteSpace(endpoint) || string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(modelId))
                {
                    throw new BusinessValidationException("OpenAI endpoint, API key, and model ID are required");
                }
                await ValidateOpenAIConnectionAsync(endpoint, apiKey, modelId, ct);
                break;

            case "1bit":
                if (string.IsNullOrWhiteSpace(endpoint) || string.IsNullOrWhiteSpace(apiKey))
                {
                    throw new BusinessValidationException("1Bit endpoint and API key are required");
                }
                // Only null is replaced. An empty string passes through, so
                // ValidateOneBitConnectionAsync skips the model lookup for it.
                var oneBitModelId = modelId ?? "auraembed";
                await ValidateOneBitConnectionAsync(endpoint, apiKey, oneBitModelId, ct);
                break;

            default:
                // The message shows the provider as given, not lower-cased.
                throw new BusinessValidationException($"Unknown embedding provider: {provider}");
        }
    }

    /// <summary>
    /// The configuration check runs first, so no database connection is tried without a connection
    /// string. Npgsql errors from opening the connection or running the query propagate unwrapped.
    /// </summary>
    public async Task CheckAiInfrastructureAsync(CancellationToken ct = default)
    {
        var connectionString = WelveLia.Common.AiConnectionString.Resolve(_configuration);
        
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new BusinessValidationException(_localizer["AiInfrastructure_ConnectionStringNotConfigured"]);
        }

        var vectorExists = await CheckVectorExtensionExistsAsync(connectionString, ct);
        
        if (!vectorExists)
        {
            throw new BusinessValidationException(_localizer["AiInfrastructure_VectorExtensionNotInstalled"]);
        }
    }

    /// <summary>
    /// Opens a dedicated connection for this one query; await using closes it when the method
    /// returns or throws.
    /// </summary>
    private async Task<bool> CheckVectorExtensionExistsAsync(string connectionString, CancellationToken ct)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        
        await connection.OpenAsync(ct);
        
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM pg_extension WHERE extname = 'vector')";
        
        var result = await command.ExecuteScalarAsync(ct);
        
        // Any result that is not a bool, including null or DBNull, counts as not installed.
        return result is bool && (bool)result;
    }

    /// <summary>
    /// These private types mirror the JSON payloads. JsonPropertyName fixes each JSON key, and
    /// fields without a matching property are ignored.
    /// </summary>
    private class OpenAIModelsResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public List<OpenAIModel>? Data { get; set; }
    }

    private class OpenAIModel
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;
    }

    private class OllamaModelsResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("models")]
        public List<OllamaModel>? Models { get; set; }
    }

    private class OllamaModel
    {
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("model")]
        public string Model { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("modified_at")]
        public string? ModifiedAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("size")]
        public long Size { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("digest")]
        public string? Digest { get; set; }
    }

    private class OneBitModelsResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("object")]
        public string Object { get; set; } = "list";

        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public List<OneBitModel>? Data { get; set; }
    }

    private class OneBitModel
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("object")]
        public string Object { get; set; } = "model";

        [System.Text.Json.Serialization.JsonPropertyName("created")]
        public long Created { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("owned_by")]
        public string OwnedBy { get; set; } = string.Empty;
    }
}
