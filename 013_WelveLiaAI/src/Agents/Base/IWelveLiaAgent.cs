using System.Text.Json;
using Microsoft.Agents.AI;

namespace WelveLia.AI.Agents.Base;

/// <summary>An agent of the assistant: runs a user message in a session, streamed or not.</summary>
public interface IWelveLiaAgent
{
    string AgentId { get; }
    string Name { get; }
    string Description { get; }
    Task<AgentResponse> ExecuteAsync(string userMessage, AgentSession? thread = null, CancellationToken cancellationToken = default);
    IAsyncEnumerable<AgentResponseUpdate> ExecuteStreamingAsync(string userMessage, AgentSession? thread = null, CancellationToken cancellationToken = default);
    ValueTask<AgentSession> CreateSessionAsync(CancellationToken cancellationToken = default);
    ValueTask<JsonElement> SerializeSessionAsync(AgentSession session, CancellationToken cancellationToken = default);
    ValueTask<AgentSession> DeserializeSessionAsync(JsonElement serializedState, JsonSerializerOptions? jsonSerializerOptions = null, CancellationToken cancellationToken = default);
}
