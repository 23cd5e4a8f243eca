/*
 * Builds the embedding generator and, on request, the batch chat client that Task Mining uses,
 * from the shared AI settings and service factory. Settings are read once per call. They are
 * checked for embedding readiness and, when chat is requested, for LLM readiness. A failed check
 * throws InvalidOperationException with the resolver's reason. The chat client is wrapped in a
 * token-tracking decorator, and that decorator's usage logger resolves the real logger from a
 * fresh DI scope on each call. If anything fails after the embedder exists, the embedder is
 * disposed before the exception propagates.
 */
using Microsoft.Extensions.AI;
using WelveLia.AI.Services;
using WelveLia.AI.Services.TokenTracking;
using WelveLia.Application.Interfaces.Ai;
using WelveLia.TaskMining.Orchestration;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Создаёт embedding- и chat-клиенты для Task Mining из единых AI-провайдеров WelveLia.
/// </summary>
public sealed class TaskMiningAiClientsFactory : ITaskMiningAiClients
{
    private readonly IAiServiceFactory _factory;
    private readonly IAiSettingsProvider _settingsProvider;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Shared by every TokenTrackingChatClient this factory builds.
    /// </summary>
    private readonly ILogger<TokenTrackingChatClient> _usageLog;

    public TaskMiningAiClientsFactory(
        IAiServiceFactory factory,
        IAiSettingsProvider settingsProvider,
        IServiceScopeFactory scopeFactory,
        ILogger<TokenTrackingChatClient> usageLog)
    {
        _factory = factory;
        _settingsProvider = settingsProvider;
        _scopeFactory = scopeFactory;
        _usageLog = usageLog;
    }

    public async Task<TaskMiningAiClients> CreateAsync(bool includeChat, CancellationToken cancellationToken)
    {
        var settings = await _settingsProvider.GetAiSettingsAsync(cancellationToken);

        // Both resolutions are checked before any client is created, so a misconfiguration fails
        // before anything exists that would need disposing.
        var embeddingResolution = EmbedFlagsResolver.Resolve(settings);
        if (embeddingResolution.Kind != EmbedResolutionKind.Ready)
        {
            throw new InvalidOperationException(embeddingResolution.Reason);
        }

        if (includeChat)
        {
            var llmResolution = LlmFlagsResolver.Resolve(settings);
            if (llmResolution.Kind != LlmResolutionKind.Ready)
            {
                throw new InvalidOperationException(llmResolution.Reason);
            }
        }

        var embedder = await _factory.CreateEmbeddingGeneratorAsync(cancellationToken)
            ?? throw new InvalidOperationException("Не удалось создать клиент эмбеддинга Task Mining.");

        // From here until it is handed to TaskMiningAiClients, the embedder belongs to this method
        // and must be disposed on failure.
        try
        {
            IChatClient? chat = null;
            if (includeChat)
            {
                // The provider and model recorded for token usage come from settings.Completion,
                // not from the LLM resolution checked above.
                chat = await _factory.CreateBatchChatClientAsync(cancellationToken)
                    ?? throw new InvalidOperationException("Не удалось создать пакетный клиент чата Task Mining.");

                // Route TM chat usage to a fresh scope/context.
                chat = new TokenTrackingChatClient(
                    chat,
                    new ProcessingTokenUsageLogger(_scopeFactory),
                    _usageLog,
                    new TokenOperationScope { OperationType = "task_mining" },
                    settings.Completion.Provider,
                    settings.Completion.ModelId);
            }

            // A null, empty or whitespace model name from the embedding resolution is reported as
            // "default".
            var model = string.IsNullOrWhiteSpace(embeddingResolution.Model) ? "default" : embeddingResolution.Model;
            return new TaskMiningAiClients(model, embedder, chat);
        }
        catch
        {
            // Runs for any exception in the block, cancellation included, so a failed chat setup
            // does not leak the embedder. The bare throw keeps the original stack trace.
            embedder.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Holds only the scope factory. Each call opens its own async scope, resolves
    /// ITokenUsageLogger from it, and awaits the call before the scope and its services are
    /// disposed.
    /// </summary>
    private sealed class ProcessingTokenUsageLogger : ITokenUsageLogger
    {
        private readonly IServiceScopeFactory _scopeFactory;

        public ProcessingTokenUsageLogger(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        public async Task LogAsync(TokenUsageEntry entry, CancellationToken cancellationToken = default)
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<ITokenUsageLogger>()
                .LogAsync(entry, cancellationToken);
        }

        public async Task<string?> CheckBudgetAsync(
            string userId,
            string? operationType,
            CancellationToken cancellationToken = default)
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            return await scope.ServiceProvider.GetRequiredService<ITokenUsageLogger>()
                .CheckBudgetAsync(userId, operationType, cancellationToken);
        }
    }
}
