using ModelContextProtocol.Client;

namespace WelveLia.AI.Services.Mcp;

/// <summary>
/// Vytvorí <see cref="McpClient"/> voči daemonovi — localhost HTTP + osobný token (PAT) → MCP-over-HTTP.
/// Hranicou je cudzí protokol, takže volajúci používa klienta priamo.
/// </summary>
public interface IMcpClientFactory
{
    /// <summary>
    /// Both pat and timeout may be null. baseUrl points at the daemon over HTTP.
    /// </summary>
    Task<McpClient> CreateClientAsync(
        string baseUrl,
        string? pat,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default);
}
