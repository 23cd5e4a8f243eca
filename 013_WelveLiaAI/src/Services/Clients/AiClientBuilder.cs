using System.ClientModel;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using OllamaSharp;
using OpenAI;
using WelveLia.Application.Interfaces.Ai;

namespace WelveLia.AI.Services.Clients;

/// <summary>
/// Builds chat and embedding clients from provider settings: Ollama through its own client, OpenAI,
/// LM Studio, GigaChat and any other provider through the OpenAI-compatible API at the endpoint.
/// </summary>
public sealed class AiClientBuilder
{
    public static AiClientBuilder Shared { get; } = new();

    public IChatClient CreateChatClient(AiProviderSettings settings, ILogger logger, ChatClientPurpose purpose)
    {
        logger.LogDebug("Creating {Purpose} chat client: {Provider} {ModelId}", purpose, settings.Provider, settings.ModelId);
        var client = IsOllama(settings)
            ? new OllamaApiClient(new Uri(settings.Endpoint!), settings.ModelId!)
            : OpenAi(settings).GetChatClient(settings.ModelId!).AsIChatClient();
        return client.AsBuilder()
            .ConfigureOptions(o => o.MaxOutputTokens ??= settings.MaxOutputTokens)
            .UseFunctionInvocation()
            .Build();
    }

    public IEmbeddingGenerator<string, Embedding<float>> CreateEmbeddingGenerator(AiProviderSettings settings, ILogger logger)
    {
        logger.LogDebug("Creating embedding generator: {Provider} {ModelId}", settings.Provider, settings.ModelId);
        return IsOllama(settings)
            ? new OllamaApiClient(new Uri(settings.Endpoint!), settings.ModelId ?? "")
            : OpenAi(settings).GetEmbeddingClient(settings.ModelId!).AsIEmbeddingGenerator();
    }

    private static bool IsOllama(AiProviderSettings s) => string.Equals(s.Provider, "ollama", StringComparison.OrdinalIgnoreCase);

    // Providers without a key (LM Studio) still need a non-empty credential for the client.
    private static OpenAIClient OpenAi(AiProviderSettings s) =>
        new(new ApiKeyCredential(string.IsNullOrWhiteSpace(s.ApiKey) ? "none" : s.ApiKey), new OpenAIClientOptions { Endpoint = new Uri(s.Endpoint!) });
}
