/*
 * Converts agent sessions to and from JSON strings so they can be stored between calls, and the
 * agent does the session-specific work in both directions. Saving logs any failure and rethrows
 * it. Loading turns empty input or any failure into null, which callers take as a cue to start a
 * new session.
 */
using Microsoft.Agents.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Agents;
using System.Text.Json;

namespace WelveLia.AI.Services;

public class AgentSessionService : IAgentSessionService
{
    private readonly ILogger<AgentSessionService> _logger;

    public AgentSessionService(ILogger<AgentSessionService> logger)
    {
        _logger = logger;
    }

    public async Task<string> SerializeSessionAsync(AgentSession session, UniversalWelveLiaAgent agent, CancellationToken cancellationToken = default)
    {
        try
        {
            var serializedElement = await agent.SerializeSessionAsync(session, cancellationToken);
            var json = JsonSerializer.Serialize(serializedElement);
            _logger.LogDebug("AgentSession successfully serialized. Length: {Length}", json.Length);
            return json;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to serialize AgentSession");
            throw;
        }
    }

    public async Task<AgentSession?> DeserializeSessionAsync(string? serializedSession, UniversalWelveLiaAgent agent, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace-only input counts as having no saved session, not as an error.
        if (string.IsNullOrWhiteSpace(serializedSession))
        {
            _logger.LogDebug("No serialized session provided, will create new session");
            return null;
        }

        try
        {
            // Malformed JSON throws here and lands in the catch below, so a corrupt stored value
            // yields null instead of an exception.
            var jsonElement = JsonSerializer.Deserialize<JsonElement>(serializedSession);
            var session = await agent.DeserializeSessionAsync(jsonElement, null, cancellationToken);
            _logger.LogDebug("AgentSession successfully deserialized");
            return session;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize AgentSession, will create new session");
            return null;
        }
    }
}
