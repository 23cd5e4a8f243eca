/*
 * Builds AI components on demand from runtime settings, which are read fresh on every call through
 * a scoped settings provider: chat and embedding clients, the universal agent with its tools, and
 * the execution and session services. The chat, agent, execution and session methods first check
 * that AI is enabled and that the completion settings are complete, and embedding creation checks
 * only its own settings. Each method returns null rather than throwing when settings are missing
 * or construction fails. The execution service builds an agent, and the agent builds an
 * interactive chat client, so settings are read several times per request. A shared last-state
 * string stops configuration log lines from repeating while nothing changes.
 */
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Agents;
using WelveLia.AI.Configuration;
using WelveLia.AI.Services.Clients;
using WelveLia.AI.Services.MapGeneration;
using WelveLia.AI.Tools;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Ai;

namespace WelveLia.AI.Services;

public class AiServiceFactory : IAiServiceFactory
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<AiServiceFactory> _logger;
    /// <summary>
    /// Holds the last settings summary that was logged. Each new summary is compared with it, so
    /// the warning or info line is written only when the summary differs from the previous call's.
    /// </summary>
    private string? _lastReportedSettingsState;

    public AiServiceFactory(
        IServiceProvider serviceProvider,
        ILogger<AiServiceFactory> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// Returns true only when settings exist, Enabled is set and the completion settings report
    /// full configuration. Any exception, including one thrown while loading settings, is logged
    /// and reported as false.
    /// </summary>
    public async Task<bool> IsAiConfiguredAsync(CancellationToken ct = default)
    {
        try
        {
            var settings = await GetAiSettingsAsync(ct);

            if (settings == null)
            {
                _logger.LogDebug("AI settings not found in database");
                return false;
            }

            if (!settings.Enabled)
            {
                _logger.LogDebug("AI is disabled in settings");
                return false;
            }

            var completion = settings.Completion;
            if (!completion.IsFullyConfigured)
            {
                // Missing values appear as (null), and the API key appears only as a set/unset
                // flag, so the key itself never reaches the log or the state string.
                var provider = completion.Provider ?? "(null)";
                var modelId = completion.ModelId ?? "(null)";
                var endpoint = completion.Endpoint ?? "(null)";
                var hasApiKey = !string.IsNullOrWhiteSpace(completion.ApiKey);
                // For example, a check that finds Provider set but ModelId null logs the warning
                // once. Identical later checks stay silent until any of the four values changes or
                // a configured check runs in between.
                if (SettingsStateChanged($"incomplete|{provider}|{modelId}|{endpoint}|{hasApiKey}"))
                {
                    _logger.LogWarning(
                        "Incomplete Completion settings: Provider={Provider}, ModelId={ModelId}, Endpoint={Endpoint}, ApiKeySet={ApiKeySet}",
                        provider,
                        modelId,
                        endpoint,
                        hasApiKey);
                }

                return false;
            }

            // The configured summary holds only the provider and model, so a change of endpoint or
            // key alone does not log again.
            if (SettingsStateChanged($"configured|{completion.Provider}|{completion.ModelId}"))
            {
                _logger.LogInformation(
                    "AI is configured and enabled. Provider: {Provider}, Model: {ModelId}",
                    completion.Provider,
                    completion.ModelId);
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking AI configuration");
            return false;
        }
    }

    /// <summary>
    /// Atomically stores the new summary and compares it with the one it replaced. String
    /// inequality is by value, so true means the text differs from the previous call's. The first
    /// call always returns true because the field starts null.
    /// </summary>
    private bool SettingsStateChanged(string state)
    {
        return Interlocked.Exchange(ref _lastReportedSettingsState, state) != state;
    }

    public Task<IChatClient?> CreateChatClientAsync(CancellationToken ct = default)
    {
        return CreateChatClientAsync(ChatClientPurpose.Interactive, ct);
    }

    /// <summary>
    /// Interactive and batch clients differ only in the purpose passed to the shared client
    /// builder.
    /// </summary>
    public Task<IChatClient?> CreateBatchChatClientAsync(CancellationToken ct = default)
    {
        return CreateChatClientAsync(ChatClientPurpose.Batch, ct);
    }

    private async Task<IChatClient?> CreateChatClientAsync(
        ChatClientPurpose purpose,
        CancellationToken ct)
    {
        var isConfigured = await IsAiConfiguredAsync(ct);
        if (!isConfigured)
        {
            _logger.LogWarning("Cannot create ChatClient: AI is not configured");
            return null;
        }

        try
        {
            // Settings are read a second time after the configuration check, so this null check
            // covers them disappearing between the two reads.
            var settings = await GetAiSettingsAsync(ct);
            if (settings == null)
            {
                _logger.LogWarning("Cannot create ChatClient: AI settings are missing");
                return null;
            }
            // Construction is handed to the shared builder with the completion settings and
            // purpose; a throw from it is logged and becomes null.
            return AiClientBuilder.Shared.CreateChatClient(settings.Completion, _logger, purpose);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating ChatClient");
            return null;
        }
    }

    public async Task<UniversalWelveLiaAgent?> CreateUniversalAgentAsync(CancellationToken ct = default)
    {
        // Uses the interactive chat client. If AI is not configured or client creation fails, no
        // tools are built.
        var chatClient = await CreateChatClientAsync(ct);
        if (chatClient == null)
        {
            _logger.LogWarning("Cannot create UniversalWelveLiaAgent: ChatClient is null");
            return null;
        }

        try
        {

            var processMapTool = CreateProcessMapTool();
            // The map creation tool gets a generator built on the same chat client the agent uses.
            var processMapCreationTool = CreateProcessMapCreationTool(chatClient);
            var knowledgeBaseTool = CreateKnowledgeBaseTool();
            var documentationTool = CreateDocumentationTool();
            // The directive, monitor, knowledge base and documentation tools are constructed fresh
            // on each call around the root provider. The operator and discovery tools come from
            // the container with whatever lifetime they are registered with.
            var directiveTool = new DirectiveTool(_serviceProvider);
            var monitorTool = new MonitorTool(_serviceProvider);
            var operatorTools = _serviceProvider.GetRequiredService<WelveLia.AI.Services.Intelligence.Tools.OperatorTools>();
            var discoveryTools = _serviceProvider.GetRequiredService<WelveLia.AI.Services.Intelligence.Tools.DiscoveryTools>();

            _logger.LogInformation("Created all AI Tools successfully");

            // A missing registration makes GetRequiredService throw, and the catch below turns
            // that into a null agent.
            var settingsOptions = _serviceProvider.GetRequiredService<IOptions<AgentSettings>>();
            var agentLogger = _serviceProvider.GetRequiredService<ILogger<UniversalWelveLiaAgent>>();

            var agent = new UniversalWelveLiaAgent(
                chatClient,
                processMapTool,
                processMapCreationTool,
                knowledgeBaseTool,
                documentationTool,
                directiveTool,
                monitorTool,
                operatorTools,
                discoveryTools,
                settingsOptions,
                agentLogger);

            _logger.LogInformation("Created UniversalWelveLiaAgent successfully with all tools");
            return agent;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error creating UniversalWelveLiaAgent. Ensure AI database connection is configured.");
            return null;
        }
    }

    public async Task<IAgentExecutionService?> CreateAgentExecutionServiceAsync(CancellationToken ct = default)
    {
        // This check repeats inside CreateUniversalAgentAsync. It lets an unconfigured system
        // return early with a specific warning before any agent work starts.
        var isConfigured = await IsAiConfiguredAsync(ct);
        if (!isConfigured)
        {
            _logger.LogWarning("Cannot create AgentExecutionService: AI is not configured");
            return null;
        }

        try
        {
            var universalAgent = await CreateUniversalAgentAsync(ct);
            if (universalAgent == null)
            {
                _logger.LogError("Cannot create AgentExecutionService: UniversalWelveLiaAgent creation failed");
                return null;
            }

            // The execution service resolves UniversalWelveLiaAgent through this wrapper and
            // gets the agent built just above. Every other type goes to the root provider.
            var serviceProviderWrapper = new AgentServiceProviderWrapper(_serviceProvider, universalAgent);

            // If any of these services is unregistered, the agent already built is dropped and
            // null is returned.
            var signalRService = _serviceProvider.GetRequiredService<ISignalRNotificationService>();
            var multiAgentSettings = _serviceProvider.GetRequiredService<IOptions<MultiAgentSystemSettings>>();
            var executionServiceLogger = _serviceProvider.GetRequiredService<ILogger<AgentExecutionService>>();

            var service = new AgentExecutionService(
                serviceProviderWrapper,
                signalRService,
                multiAgentSettings,
                executionServiceLogger);

            _logger.LogInformation("AgentExecutionService created successfully with UniversalWelveLiaAgent");
            return service;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error creating AgentExecutionService. Ensure all required dependencies are registered.");
            return null;
        }
    }

    public async Task<IAgentSessionService?> CreateAgentSessionServiceAsync(CancellationToken ct = default)
    {
        // The session service itself needs no settings, but it is handed out only when AI is
        // configured.
        var isConfigured = await IsAiConfiguredAsync(ct);
        if (!isConfigured)
        {
            _logger.LogWarning("Cannot create AgentSessionService: AI is not configured");
            return null;
        }

        try
        {
            var logger = _serviceProvider.GetRequiredService<ILogger<AgentSessionService>>();
            var service = new AgentSessionService(logger);

            _logger.LogDebug("AgentSessionService created successfully");
            return service;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error creating AgentSessionService. Ensure all required dependencies are registered.");
            return null;
        }
    }

    /// <summary>
    /// Unlike the chat paths, this method does not check Enabled or the completion settings. It
    /// needs only embedding settings that report IsConfigured.
    /// </summary>
    public async Task<IEmbeddingGenerator<string, Embedding<float>>?> CreateEmbeddingGeneratorAsync(
        CancellationToken ct = default)
    {
        try
        {
            var settings = await GetAiSettingsAsync(ct);
            var embeddingSettings = settings?.Embedding;
            if (embeddingSettings == null || !embeddingSettings.IsConfigured)
            {
                _logger.LogWarning(
                    "Embedding settings not configured: Provider={Provider}, Endpoint={Endpoint}",
                    embeddingSettings?.Provider ?? "(null)",
                    embeddingSettings?.Endpoint ?? "(null)");
                return null;
            }

            return AiClientBuilder.Shared.CreateEmbeddingGenerator(embeddingSettings, _logger);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating EmbeddingGenerator");
            return null;
        }
    }

    public async Task<string?> GetCurrentCompletionProviderAsync(CancellationToken ct = default)
    {
        try
        {
            var settings = await GetAiSettingsAsync(ct);
            // Null settings or null completion settings yield null rather than an error.
            return settings?.Completion?.Provider;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting current completion provider");
            return null;
        }
    }

    /// <summary>
    /// A fresh async scope per call lets the settings provider be a scoped service. The scope is
    /// disposed when the method returns, after the settings have been awaited.
    /// </summary>
    private async Task<AiRuntimeSettings?> GetAiSettingsAsync(CancellationToken ct)
    {
        await using var scope = _serviceProvider.CreateAsyncScope();
        var settingsProvider = scope.ServiceProvider.GetRequiredService<IAiSettingsProvider>();
        return await settingsProvider.GetAiSettingsAsync(ct);
    }

    private ProcessMapTool CreateProcessMapTool()
    {
        var logger = _serviceProvider.GetRequiredService<ILogger<ProcessMapTool>>();
        return new ProcessMapTool(_serviceProvider, logger);
    }

    private ProcessMapCreationTool CreateProcessMapCreationTool(IChatClient chatClient)
    {
        var generator = new ProcessMapGenerator(_serviceProvider, chatClient);

        var logger = _serviceProvider.GetRequiredService<ILogger<ProcessMapCreationTool>>();

        return new ProcessMapCreationTool(generator, logger);
    }

    private KnowledgeBaseTool CreateKnowledgeBaseTool()
    {
        return new KnowledgeBaseTool(_serviceProvider);
    }

    private DocumentationTool CreateDocumentationTool()
    {
        return new DocumentationTool(_serviceProvider);
    }

    /// <summary>
    /// Service provider that answers requests for UniversalWelveLiaAgent with one fixed
    /// instance and delegates everything else.
    /// </summary>
    private class AgentServiceProviderWrapper : IServiceProvider
    {
        private readonly IServiceProvider _innerProvider;
        private readonly UniversalWelveLiaAgent _agent;

        public AgentServiceProviderWrapper(IServiceProvider innerProvider, UniversalWelveLiaAgent agent)
        {
            _innerProvider = innerProvider;
            _agent = agent;
        }

        /// <summary>
        /// Only an exact match on the agent type is intercepted. Requests for interfaces or base
        /// types it implements still go to the inner provider.
        /// </summary>
        public object? GetService(Type serviceType)
        {
            if (serviceType == typeof(UniversalWelveLiaAgent))
            {
                return _agent;
            }

            return _innerProvider.GetService(serviceType);
        }
    }
}
