/*
 * Wraps a ChatClientAgent built from the injected chat client, the configured name and
 * instructions, and the process map tools, and exposes it through the IWelveLiaAgent contract.
 * Every call is forwarded to the inner agent, with logging around it. When the caller passes no
 * session, both execution methods create a fresh one for that call alone. Sessions are persisted
 * by serializing them to JSON and restored by deserializing. A failed restore quietly falls back
 * to a new, empty session.
 */
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Agents.Base;
using WelveLia.AI.Configuration;
using WelveLia.AI.Tools;
using System.Text.Json;

namespace WelveLia.AI.Agents;

/// <summary>
/// Чат-агент для обычного общения с пользователем
/// Поддерживает контекстные диалоги и доступ к инструментам процессов
/// </summary>
public class ChatAgent : IWelveLiaAgent
{
    private readonly AIAgent _innerAgent;
    private readonly string _agentId;
    private readonly ILogger<ChatAgent> _logger;
    private readonly ChatAgentSettings _settings;

    public ChatAgent(
        IChatClient chatClient,
        ProcessMapTool processMapTool,
        IOptions<AgentSettings> agentSettings,
        ILogger<ChatAgent> logger)
    {
        // The "N" format gives 32 hex digits with no hyphens; a new id is made for each instance
        // and is unrelated to anything the inner agent holds.
        _agentId = Guid.NewGuid().ToString("N");
        _logger = logger;
        _settings = agentSettings.Value.ChatAgent;

        // Create inner agent with ProcessMapTool
        try
        {
            // The collection expression copies the sequence returned by AsAITools into the tools
            // list, so the inner agent gets its own list of process map tools.
            _innerAgent = new ChatClientAgent(
                chatClient: chatClient,
                instructions: _settings.Instructions,
                name: _settings.Name,
                tools: [.. processMapTool.AsAITools(false)]);

            _logger.LogInformation("ChatAgent initialized with ProcessMapTool. AgentId: {AgentId}, Name: {Name}", 
                _agentId, _settings.Name);
        }
        catch (Exception ex)
        {
            // Logged and rethrown, so construction fails instead of leaving _innerAgent
            // unassigned.
            _logger.LogError(ex, "Failed to initialize ChatAgent");
            throw;
        }
    }

    // ================================================================
    // IWelveLiaAgent Implementation
    // ================================================================

    public string AgentId => _agentId;

    /// <summary>
    /// Uses the configured name when the inner agent reports null.
    /// </summary>
    public string Name => _innerAgent.Name ?? _settings.Name;

    public string Description => "AI assistant for process management";

    /// <summary>
    /// Выполняет запрос к агенту (non-streaming)
    /// </summary>
    public async Task<AgentResponse> ExecuteAsync(
        string userMessage,
        AgentSession? thread = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Executing ChatAgent. AgentId: {AgentId}, Message length: {MessageLength}", 
                _agentId, userMessage.Length);

            // Create thread if not provided
            thread ??= await _innerAgent.CreateSessionAsync(cancellationToken);

            // A session created just above is never returned to the caller, so that call starts
            // with no prior context and its history is not kept afterwards.
            var result = await _innerAgent.RunAsync(
                userMessage,
                thread,
                cancellationToken: cancellationToken);

            _logger.LogDebug("ChatAgent execution completed. AgentId: {AgentId}, Response length: {ResponseLength}", 
                _agentId, result.Text.Length);

            return result;
        }
        catch (Exception ex)
        {
            // The whole user message goes to the error log; the original exception is then
            // rethrown unchanged.
            _logger.LogError(ex, "Error executing ChatAgent. AgentId: {AgentId}, Message: {Message}", 
                _agentId, userMessage);
            throw;
        }
    }

    /// <summary>
    /// Выполняет запрос к агенту (streaming)
    /// </summary>
    public async IAsyncEnumerable<AgentResponseUpdate> ExecuteStreamingAsync(
        string userMessage,
        AgentSession? thread = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Starting streaming execution for ChatAgent. AgentId: {AgentId}, Message length: {MessageLength}", 
            _agentId, userMessage.Length);

        // Same lazy creation as ExecuteAsync: without a session from the caller, the streamed turn
        // has no earlier history.
        if (thread == null)
        {
            thread = await _innerAgent.CreateSessionAsync(cancellationToken);
        }

        // Updates are passed through one at a time as they arrive. EnumeratorCancellation lets a
        // token given through WithCancellation reach the inner stream.
        await foreach (var item in _innerAgent.RunStreamingAsync(userMessage, thread,
            cancellationToken: cancellationToken))
        {
            yield return item;
        }

        // Reached only when the consumer enumerates to the end; stopping early or an exception
        // skips this log, and there is no error log on this path.
        _logger.LogDebug("Streaming execution completed for ChatAgent. AgentId: {AgentId}", _agentId);
    }

    /// <summary>
    /// Создает новый thread для диалога
    /// </summary>
    public async ValueTask<AgentSession> CreateSessionAsync(
        CancellationToken cancellationToken = default)
    {
        return await _innerAgent.CreateSessionAsync(cancellationToken);
    }

    /// <summary>
    /// Сериализует thread для сохранения
    /// </summary>
    public ValueTask<JsonElement> SerializeSessionAsync(
        AgentSession session,
        CancellationToken cancellationToken = default)
    {
        // Unlike deserialization, failures here propagate to the caller.
        return _innerAgent.SerializeSessionAsync(session, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Десериализует thread из сохраненного состояния
    /// </summary>
    public async ValueTask<AgentSession> DeserializeSessionAsync(
        JsonElement serializedState,
        System.Text.Json.JsonSerializerOptions? jsonSerializerOptions = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await _innerAgent.DeserializeSessionAsync(serializedState, jsonSerializerOptions, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any exception is swallowed. The caller gets an empty new session, so the saved
            // history is lost, and the return value does not show that this happened.
            _logger.LogError(ex, "Failed to deserialize session, creating new session instead");
            return await _innerAgent.CreateSessionAsync(cancellationToken);
        }
    }
}
