using Microsoft.Extensions.AI;
using WelveLia.AI.Agents;
using WelveLia.AI.Models;

namespace WelveLia.AI.Services;

public interface IAiServiceFactory
{
    Task<bool> IsAiConfiguredAsync(CancellationToken ct = default);
    Task<IChatClient?> CreateChatClientAsync(CancellationToken ct = default);
    Task<IChatClient?> CreateBatchChatClientAsync(CancellationToken ct = default);
    Task<UniversalWelveLiaAgent?> CreateUniversalAgentAsync(CancellationToken ct = default);
    Task<IAgentExecutionService?> CreateAgentExecutionServiceAsync(CancellationToken ct = default);
    Task<IAgentSessionService?> CreateAgentSessionServiceAsync(CancellationToken ct = default);
    Task<IEmbeddingGenerator<string, Embedding<float>>?> CreateEmbeddingGeneratorAsync(CancellationToken ct = default);
    Task<string?> GetCurrentCompletionProviderAsync(CancellationToken ct = default);
}

public interface IAgentSessionService
{
    Task<string> SerializeSessionAsync(Microsoft.Agents.AI.AgentSession session, UniversalWelveLiaAgent agent, CancellationToken cancellationToken = default);
    Task<Microsoft.Agents.AI.AgentSession?> DeserializeSessionAsync(string? serializedSession, UniversalWelveLiaAgent agent, CancellationToken cancellationToken = default);
}

public interface IAgentExecutionService
{
    Task<Microsoft.Agents.AI.AgentSession?> ExecuteAgentWithStreamingAsync(Guid sessionId, Guid messageId, string userMessage, string agentType, List<PinnedMapReference>? pinnedMaps = null, Microsoft.Agents.AI.AgentSession? thread = null, CancellationToken cancellationToken = default);
}
