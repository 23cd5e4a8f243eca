using WelveLia.AI.Models.Operator;
using ModelContextProtocol.Client;

namespace WelveLia.AI.Services.Mcp;

/// <summary>
/// Operátorovo rozhranie do daemona cez MCP/HTTP. Daemon je jediný zdroj pravdy pre zoznam
/// zdrojov, kompiláciu aj priebeh extrakcie.
/// </summary>
public interface IMcpOperatorService
{
    /// <summary>
    /// Otvorí reláciu voči daemonovi, ktorú môže zdieľať viacero volaní. Zatvára ju volajúci.
    /// </summary>
    Task<IMcpOperatorSession> OpenSessionAsync(
        OperatorConnection connection,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Zdrojové súbory, ktoré daemon na danom spojení ponúka.
    /// </summary>
    /// <param name="connection">Účinná URL + osobný token vlastníka.</param>
    Task<IReadOnlyList<DataSourceInfo>> ListSourcesAsync(
        OperatorConnection connection,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Skompiluje event log podľa popisu procesu.
    /// </summary>
    Task<CompileResult> CompileEventLogAsync(
        OperatorConnection connection,
        string description,
        string? dateFrom = null,
        string? dateTo = null,
        string? answersJson = null,
        string? dataSourceId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Spustí extrakciu voči daemonovi cez MCP.
    /// </summary>
    Task<ExtractResult?> ExtractEventLogAsync(
        OperatorConnection connection,
        string mappingId,
        string callbackUrl,
        string callbackSecret,
        string? dateFrom = null,
        string? dateTo = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stav behu extrakcie z daemona.
    /// </summary>
    Task<ExtractionStatusResult?> GetExtractionStatusAsync(
        OperatorConnection connection,
        string jobId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Otvorená relácia <see cref="ModelContextProtocol.Client.McpClient"/>. Viacero volaní tak zdieľa
/// jediný handshake. Životný cyklus je na volajúcom.
/// </summary>
public interface IMcpOperatorSession : IAsyncDisposable
{
    /// <summary>
    /// Works like IMcpOperatorService.ListSourcesAsync but on the session's own connection, so
    /// several calls reuse one handshake instead of connecting again.
    /// </summary>
    Task<IReadOnlyList<DataSourceInfo>> ListSourcesAsync(
        CancellationToken cancellationToken = default);

    /// <inheritdoc cref="IMcpOperatorService.CompileEventLogAsync"/>
    Task<CompileResult> CompileEventLogAsync(
        string description,
        string? dateFrom = null,
        string? dateTo = null,
        string? answersJson = null,
        string? dataSourceId = null,
        CancellationToken cancellationToken = default);

    /// <inheritdoc cref="IMcpOperatorService.ExtractEventLogAsync"/>
    Task<ExtractResult> ExtractEventLogAsync(
        string mappingId,
        string callbackUrl,
        string callbackSecret,
        string? dateFrom = null,
        string? dateTo = null,
        CancellationToken cancellationToken = default);

    /// <inheritdoc cref="IMcpOperatorService.GetExtractionStatusAsync"/>
    Task<ExtractionStatusResult> GetExtractionStatusAsync(
        string jobId,
        CancellationToken cancellationToken = default);
}
