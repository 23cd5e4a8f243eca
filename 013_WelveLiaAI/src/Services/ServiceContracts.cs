using Microsoft.Extensions.AI;
using WelveLia.AI.Agents;
using WelveLia.AI.Models;

namespace WelveLia.AI.Services;

// Contracts of the AI services; their implementations live here and in the server (006).

public interface IAiServiceFactory : IServiceProvider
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

public interface IKnowledgeBaseService
{
    Task<string> SearchAndAnswerAsync(string question, int topK = 8, string language = "ru", Guid? filterDocumentId = null, CancellationToken cancellationToken = default);
    Task IndexDocumentAsync(string filePath, string language = "ru", CancellationToken cancellationToken = default);
    Task IndexDocumentsAsync(IEnumerable<string> filePaths, string language = "ru", CancellationToken cancellationToken = default);
    Task<bool> LoadFromPreGeneratedAsync(string embeddingsJsonPath, CancellationToken cancellationToken = default);
    Task<PreGeneratedEmbeddings> GeneratePreEmbeddingsAsync(string documentPath, string? outputPath = null, string language = "ru", string embeddingModel = "unknown", CancellationToken cancellationToken = default);
}

public interface ILLMService
{
    ChatCompletionService GetNewChatCompletionService();
    Task<string> Complete(string prompt, string systemContext = "", Dictionary<string, object>? options = default, byte[]? imageData = null, CancellationToken cancellationToken = default);
    Task<string?> CompleteChat(Microsoft.SemanticKernel.ChatCompletion.ChatHistory chatHistory, Dictionary<string, object>? options = default, CancellationToken cancellationToken = default);
    Task<T?> CompleteStructured<T>(string prompt, string systemContext = "", string? schema = null, Dictionary<string, object>? options = null, CancellationToken cancellationToken = default, byte[]? imageData = null);
    int GetTokenCount(string text);
    Task<(int dimensions, float[] embeddings)> GetEmbeddings(string text, CancellationToken cancellationToken = default);
    Task<List<(int dimensions, float[] embeddings)>> GetEmbeddingsBatch(IEnumerable<string> texts, CancellationToken cancellationToken = default);
}

public interface IRerankerService
{
    Task<List<(DocFragmentRecord Fragment, double Score)>> RerankAsync(string query, IEnumerable<DocFragmentRecord> candidates, int topK = 8, CancellationToken cancellationToken = default);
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

/// <summary>Actions of the AI agent that the current user's rights must allow.</summary>
public enum AiProtectedAction
{
    ManageLevelsAndNotations, ManagePropertyTemplates, ManageMonitoringDirectives, ManageOcpmConfiguration,
    ManageEvvivioConnections, ManageProcessExecutionLoad, ManageOperatorConnections, ManageDirectives,
    IngestEventLog, ProjectConfiguration, PropertyTemplateCatalog
}

public interface IAiActionAuthorizer
{
    /// <summary>Null when allowed, else the refusal message.</summary>
    Task<string?> CheckAsync(AiProtectedAction action, CancellationToken cancellationToken = default);
    Task EnsureAllowedAsync(AiProtectedAction action, CancellationToken cancellationToken = default);
}
