using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using WelveLia.AI.Models.Operator;

namespace WelveLia.AI.Services.Mcp;

/// <summary>Opens MCP clients on an Operator's streamable HTTP endpoint, the PAT as a bearer token.</summary>
public sealed class McpClientFactory(ILoggerFactory loggerFactory) : IMcpClientFactory
{
    public Task<McpClient> CreateClientAsync(string baseUrl, string? pat, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        var options = new HttpClientTransportOptions { Endpoint = new Uri(baseUrl.TrimEnd('/') + "/mcp") };
        if (timeout is { } t) options.ConnectionTimeout = t;
        if (!string.IsNullOrEmpty(pat)) options.AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + pat };
        return McpClient.CreateAsync(new HttpClientTransport(options, loggerFactory), null, loggerFactory, cancellationToken);
    }
}

/// <summary>Calls the Operator's MCP tools (list sources, compile, extract, extraction status) and reads their JSON.</summary>
public sealed class McpOperatorService(IMcpClientFactory clientFactory, IDataProtectionProvider dataProtection) : IMcpOperatorService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<IMcpOperatorSession> OpenSessionAsync(OperatorConnection connection, CancellationToken cancellationToken = default)
    {
        // The purpose string is the one the PAT was protected with.
        var pat = dataProtection.CreateProtector("OperatorPat").Unprotect(connection.EncryptedPat);
        return new Session(await clientFactory.CreateClientAsync(connection.BaseUrl, pat, null, cancellationToken));
    }

    public Task<IReadOnlyList<DataSourceInfo>> ListSourcesAsync(OperatorConnection connection, CancellationToken cancellationToken = default)
        => WithSession(connection, s => s.ListSourcesAsync(cancellationToken), cancellationToken);

    public Task<CompileResult> CompileEventLogAsync(OperatorConnection connection, string description, string? dateFrom = null, string? dateTo = null, string? answersJson = null, string? dataSourceId = null, CancellationToken cancellationToken = default)
        => WithSession(connection, s => s.CompileEventLogAsync(description, dateFrom, dateTo, answersJson, dataSourceId, cancellationToken), cancellationToken);

    public async Task<ExtractResult?> ExtractEventLogAsync(OperatorConnection connection, string mappingId, string callbackUrl, string callbackSecret, string? dateFrom = null, string? dateTo = null, CancellationToken cancellationToken = default)
        => await WithSession(connection, s => s.ExtractEventLogAsync(mappingId, callbackUrl, callbackSecret, dateFrom, dateTo, cancellationToken), cancellationToken);

    public async Task<ExtractionStatusResult?> GetExtractionStatusAsync(OperatorConnection connection, string jobId, CancellationToken cancellationToken = default)
        => await WithSession(connection, s => s.GetExtractionStatusAsync(jobId, cancellationToken), cancellationToken);

    private async Task<T> WithSession<T>(OperatorConnection connection, Func<IMcpOperatorSession, Task<T>> call, CancellationToken cancellationToken)
    {
        await using var session = await OpenSessionAsync(connection, cancellationToken);
        return await call(session);
    }

    /// <summary>True when the exception (or an inner one) is the Operator's 429; the delay is its retry-after seconds, else 60 s.</summary>
    public static bool TryGetRateLimitDelay(Exception exception, out TimeSpan delay)
    {
        for (var e = exception; e != null; e = e.InnerException)
        {
            if (e is HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } || e.Message.Contains("429") || e.Message.Contains("rate limit", StringComparison.OrdinalIgnoreCase))
            {
                var m = Regex.Match(e.Message, @"retry[\s_-]*after\D{0,5}(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
                delay = TimeSpan.FromSeconds(m.Success ? double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 60);
                return true;
            }
        }
        delay = TimeSpan.Zero;
        return false;
    }

    private sealed class Session(McpClient client) : IMcpOperatorSession
    {
        public async Task<IReadOnlyList<DataSourceInfo>> ListSourcesAsync(CancellationToken cancellationToken = default)
            => await Call<List<DataSourceInfo>>("list_sources", new(), cancellationToken) ?? [];

        public async Task<CompileResult> CompileEventLogAsync(string description, string? dateFrom = null, string? dateTo = null, string? answersJson = null, string? dataSourceId = null, CancellationToken cancellationToken = default)
            => await Call<CompileResult>("compile_event_log", new() { ["description"] = description, ["date_from"] = dateFrom, ["date_to"] = dateTo, ["answers"] = answersJson, ["data_source_id"] = dataSourceId }, cancellationToken) ?? new CompileResult();

        public async Task<ExtractResult> ExtractEventLogAsync(string mappingId, string callbackUrl, string callbackSecret, string? dateFrom = null, string? dateTo = null, CancellationToken cancellationToken = default)
            => await Call<ExtractResult>("extract_event_log", new() { ["mapping_id"] = mappingId, ["callback_url"] = callbackUrl, ["callback_secret"] = callbackSecret, ["date_from"] = dateFrom, ["date_to"] = dateTo }, cancellationToken) ?? new ExtractResult(null, null, new OperatorError("empty response"));

        public async Task<ExtractionStatusResult> GetExtractionStatusAsync(string jobId, CancellationToken cancellationToken = default)
            => await Call<ExtractionStatusResult>("get_extraction_status", new() { ["job_id"] = jobId }, cancellationToken) ?? new ExtractionStatusResult(jobId, "unknown", 0, 0, 0, "empty response", false);

        private async Task<T?> Call<T>(string tool, Dictionary<string, object?> args, CancellationToken cancellationToken)
        {
            foreach (var key in args.Where(a => a.Value is null).Select(a => a.Key).ToList()) args.Remove(key);
            var result = await client.CallToolAsync(tool, args, cancellationToken: cancellationToken);
            var text = string.Concat(result.Content.OfType<TextContentBlock>().Select(c => c.Text));
            if (result.IsError == true) throw new InvalidOperationException(text);
            if (result.StructuredContent is { } structured) return structured.Deserialize<T>(Json);
            return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Json);
        }

        public ValueTask DisposeAsync() => client.DisposeAsync();
    }
}
