using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Configuration;
using WelveLia.AI.Tools;

namespace WelveLia.AI.Agents;

/// <summary>
/// Knowledge Base Agent that provides conversational AI with RAG capabilities.
/// Uses Microsoft Agent Framework with knowledge base search tool.
/// </summary>
public class KnowledgeBaseAgent : Base.IWelveLiaAgent
{
    /// <summary>
    /// Assigned only in the constructor. When construction fails, no instance exists.
    /// </summary>
    private readonly AIAgent _innerAgent;
    private readonly string _agentId;
    private readonly ILogger<KnowledgeBaseAgent> _logger;
    private readonly KnowledgeBaseAgentSettings _settings;

    /// <summary>
    /// Initializes a new instance of the KnowledgeBaseAgent class
    /// </summary>
    /// <param name="chatClient">The chat client for AI interactions</param>
    /// <param name="knowledgeBaseTool">The knowledge base tool for RAG</param>
    /// <param name="agentSettings">Agent configuration settings</param>
    /// <param name="logger">Logger instance</param>
    public KnowledgeBaseAgent(
        IChatClient chatClient,
        KnowledgeBaseTool knowledgeBaseTool,
        IOptions<AgentSettings> agentSettings,
        ILogger<KnowledgeBaseAgent> logger)
    {
        // The id is new for every instance, so it correlates log entries for one agent object only
        // and does not survive a restart.
        _agentId = Guid.NewGuid().ToString("N");
        _logger = logger;
        _settings = agentSettings.Value.KnowledgeBaseAgent;

        // The try exists only to log the failure. The rethrow means no half-built agent is ever
        // returned.
        try
        {
            // Collect the tools available to the agent
            var allTools = new List<AITool>();

            // Add knowledge base tools
            allTools.AddRange(knowledgeBaseTool.AsAITools());

            // Create the ChatClientAgent directly with chat client, instructions, and tools
            _innerAgent = new ChatClientAgent(
                chatClient: chatClient,
                instructions: _settings.Instructions,
                name: _settings.Name,
                tools: allTools);

            _logger.LogInformation(
                "KnowledgeBaseAgent initialized. AgentId: {AgentId}, Name: {Name}",
                _agentId, 
                _settings.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to initialize KnowledgeBaseAgent");
            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Gets the agent's unique identifier
    /// </summary>
    public string AgentId => _agentId;

    /// <summary>
    /// Gets the agent's name
    /// </summary>
    public string Name => _innerAgent.Name ?? _settings.Name;

    /// <summary>
    /// Gets the agent's description
    /// </summary>
    public string Description => "AI assistant for WelveLia knowledge base with RAG capabilities";

    /// <summary>
    /// Executes the agent with the given user message
    /// </summary>
    /// <param name="userMessage">The user's message</param>
    /// <param name="thread">Optional conversation thread for context</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Agent response</returns>
    public async Task<AgentResponse> ExecuteAsync(
        string userMessage,
        AgentSession? thread = null,
        CancellationToken cancellationToken = default)
    {
        // A session created below when none is passed is never returned, so the conversation from
        // such a call cannot be continued later.
        try
        {
            _logger.LogDebug(
                "Executing KnowledgeBaseAgent. AgentId: {AgentId}, Message length: {MessageLength}",
                _agentId,
                userMessage.Length);

            // Use the provided thread or create a new one
            thread ??= await _innerAgent.CreateSessionAsync(cancellationToken);

            // Execute the agent
            var response = await _innerAgent.RunAsync(userMessage, thread, cancellationToken: cancellationToken);

            _logger.LogDebug(
                "KnowledgeBaseAgent execution completed. AgentId: {AgentId}, Response length: {ResponseLength}",
                _agentId,
                response.Text.Length);

            return response;
        }
        catch (Exception ex)
        {
            // Unlike the debug logs, which record only the message length, this records the full
            // user message text.
            _logger.LogError(
                ex,
                "Error executing KnowledgeBaseAgent. AgentId: {AgentId}, Message: {Message}",
                _agentId,
                userMessage);
            // Rethrown after logging, so callers still see the original exception.
            throw;
        }
    }

    /// <summary>
    /// Executes the agent with streaming response
    /// </summary>
    /// <param name="userMessage">The user's message</param>
    /// <param name="thread">Optional conversation thread for context</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Streaming agent responses</returns>
    public async IAsyncEnumerable<AgentResponseUpdate> ExecuteStreamingAsync(
        string userMessage,
        AgentSession? thread = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // This method has no try/catch because C# forbids yield return inside a try block that has
        // a catch, so errors from the inner stream reach the caller without being logged here.
        _logger.LogDebug(
            "Starting streaming execution for KnowledgeBaseAgent. AgentId: {AgentId}, Message length: {MessageLength}",
            _agentId,
            userMessage.Length);

        // Use the provided thread or create a new one
        thread ??= await _innerAgent.CreateSessionAsync(cancellationToken);

        // Execute the agent with streaming
        await foreach (var response in _innerAgent.RunStreamingAsync(userMessage, thread, cancellationToken: cancellationToken))
        {
            // Updates are passed on as they arrive. A token supplied through WithCancellation also
            // reaches this loop, because of the EnumeratorCancellation attribute.
            yield return response;
        }

        // Logged only when the caller enumerates to the end. Stopping early or an exception skips
        // it.
        _logger.LogDebug(
            "Streaming execution completed for KnowledgeBaseAgent. AgentId: {AgentId}",
            _agentId);
    }

    /// <summary>
    /// Creates a new session for the Knowledge Base Agent with default settings.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>New agent session</returns>
    public async ValueTask<AgentSession> CreateSessionAsync(CancellationToken cancellationToken = default)
    {
        return await _innerAgent.CreateSessionAsync(cancellationToken);
    }

    /// <summary>
    /// Serializes an agent session to JSON for persistence.
    /// </summary>
    /// <param name="session">The session to serialize</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>JSON serializable element</returns>
    public async ValueTask<System.Text.Json.JsonElement> SerializeSessionAsync(
        AgentSession session,
        CancellationToken cancellationToken = default)
    {
        return await _innerAgent.SerializeSessionAsync(session, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Deserializes a session from JSON.
    /// </summary>
    /// <param name="serializedState">The serialized session state</param>
    /// <param name="jsonSerializerOptions">Optional JSON serializer options</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Deserialized agent session</returns>
    public async ValueTask<AgentSession> DeserializeSessionAsync(
        System.Text.Json.JsonElement serializedState,
        System.Text.Json.JsonSerializerOptions? jsonSerializerOptions = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await _innerAgent.DeserializeSessionAsync(
                serializedState,
                jsonSerializerOptions,
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Any failure, including a cancellation, ends here, and the fresh session is then
            // requested with the same token. The caller gets a session without the saved history
            // and no sign that restoring failed.
            _logger.LogError(
                ex,
                "Failed to deserialize session, creating new session instead");
            // If deserialization fails, create a fresh session
            return await _innerAgent.CreateSessionAsync(cancellationToken);
        }
    }
}
