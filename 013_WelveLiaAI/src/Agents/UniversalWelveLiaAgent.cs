using System.Text.Json;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Agents.Base;
using WelveLia.AI.Configuration;
using WelveLia.AI.Services.Intelligence.Tools;
using WelveLia.AI.Tools;

namespace WelveLia.AI.Agents;

/// <summary>The assistant's one agent: a chat-client agent with every tool of the system.</summary>
public class UniversalWelveLiaAgent : IWelveLiaAgent
{
    private readonly AIAgent _innerAgent;
    private readonly ILogger<UniversalWelveLiaAgent> _logger;

    public UniversalWelveLiaAgent(
        IChatClient chatClient,
        ProcessMapTool processMapTool,
        ProcessMapCreationTool processMapCreationTool,
        KnowledgeBaseTool knowledgeBaseTool,
        DocumentationTool documentationTool,
        DirectiveTool directiveTool,
        MonitorTool monitorTool,
        OperatorTools operatorTools,
        DiscoveryTools discoveryTools,
        IOptions<AgentSettings> agentSettings,
        ILogger<UniversalWelveLiaAgent> logger)
    {
        _logger = logger;
        var settings = agentSettings.Value.UniversalAgent;
        List<AITool> tools =
        [
            .. processMapTool.AsAITools(false), .. processMapCreationTool.AsAITools(), .. knowledgeBaseTool.AsAITools(),
            .. documentationTool.AsAITools(), .. directiveTool.AsAITools(), .. monitorTool.AsAITools(),
            .. operatorTools.AsAITools(), .. discoveryTools.AsAITools()
        ];
        _innerAgent = new ChatClientAgent(chatClient, settings.Instructions, settings.Name, tools: tools);
    }

    public string AgentId { get; } = Guid.NewGuid().ToString("N");

    public string Name => _innerAgent.Name ?? "";

    public string Description => "AI assistant with all tools of the system";

    public async Task<AgentResponse> ExecuteAsync(string userMessage, AgentSession? thread = null, CancellationToken cancellationToken = default)
    {
        thread ??= await _innerAgent.CreateSessionAsync(cancellationToken);
        return await _innerAgent.RunAsync(userMessage, thread, cancellationToken: cancellationToken);
    }

    public async IAsyncEnumerable<AgentResponseUpdate> ExecuteStreamingAsync(string userMessage, AgentSession? thread = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        thread ??= await _innerAgent.CreateSessionAsync(cancellationToken);
        await foreach (var item in _innerAgent.RunStreamingAsync(userMessage, thread, cancellationToken: cancellationToken))
            yield return item;
    }

    public ValueTask<AgentSession> CreateSessionAsync(CancellationToken cancellationToken = default) =>
        _innerAgent.CreateSessionAsync(cancellationToken);

    public ValueTask<JsonElement> SerializeSessionAsync(AgentSession session, CancellationToken cancellationToken = default) =>
        _innerAgent.SerializeSessionAsync(session, cancellationToken: cancellationToken);

    /// <summary>A state that cannot be read starts a new session.</summary>
    public async ValueTask<AgentSession> DeserializeSessionAsync(JsonElement serializedState, JsonSerializerOptions? jsonSerializerOptions = null, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _innerAgent.DeserializeSessionAsync(serializedState, jsonSerializerOptions, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Agent session could not be restored; a new one starts");
            return await _innerAgent.CreateSessionAsync(cancellationToken);
        }
    }
}
