/*
 * Appends an audit entry to an agent session; payload, tool, model and provider are optional.
 */
namespace WelveLia.AI.Services.Intelligence.Maf;

public interface IAgentAuditWriter
{
    Task AppendAsync(Guid agentSessionId, string entryType, object? payload = null,
        string? toolName = null, string? modelId = null, string? provider = null, CancellationToken cancellationToken = default);
}
