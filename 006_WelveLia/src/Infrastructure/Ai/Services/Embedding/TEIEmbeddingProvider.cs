/*
 * Turns texts into float vectors by posting them to a TEI server's OpenAI-style /v1/embeddings
 * endpoint. Inputs are trimmed and cut to 8000 characters, sent in one request, and read back from
 * data[].embedding. HTTP failures are logged and rethrown as InvalidOperationException, and a
 * response without a data array or with no entries throws the same type without logging.
 */
using System.Net.Http.Json;
using WelveLia.Infrastructure.Ai.Interfases;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace WelveLia.Infrastructure.Ai.Services.Embedding;

/// <summary>
/// Embedding-провайдер через HuggingFace Text Embeddings Inference (TEI).
/// Использует OpenAI-compatible /v1/embeddings.
/// </summary>
public sealed class TEIEmbeddingProvider : IEmbeddingProvider
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly MemoryOptions _memoryOptions;
    private readonly EmbeddingsSettings _settings;
    private readonly ILogger<TEIEmbeddingProvider> _logger;

    public TEIEmbeddingProvider(
        IHttpClientFactory httpFactory,
        IOptions<EmbeddingsSettings> settings,
        IOptions<MemoryOptions> memoryOptions,
        ILogger<TEIEmbeddingProvider> logger)
    {
        _httpFactory = httpFactory;
        _settings = settings.Value;
        _memoryOptions = memoryOptions.Value;
        _logger = logger;
    }

    /// <summary>
    /// The [0] index cannot miss, since EmbedBatchAsync throws rather than return an empty list for
    /// non-empty input.
    /// </summary>
    public async Task<float[]> EmbedAsync(string text, CancellationToken ct = default)
        => (await EmbedBatchAsync([text], ct))[0];

    public async Task<IReadOnlyList<float[]>> EmbedBatchAsync(
        IEnumerable<string> texts,
        CancellationToken ct = default)
    {
        // Empty input returns an empty list without any HTTP call.
        var input = texts.Select(NormalizeInput).ToArray();
        if (input.Length == 0)
            return [];

        var client = _httpFactory.CreateClient(nameof(TEIEmbeddingProvider));
        // Trimming the trailing slash keeps "/v1/embeddings" from being joined with a double
        // slash.
        var endpoint = _settings.TeiEndpoint?.TrimEnd('/');
        var model = string.IsNullOrWhiteSpace(_memoryOptions.Embedding.Model)
            ? "default"
            : _memoryOptions.Embedding.Model;

        // One text is sent as a JSON string and several as an array, both forms of the
        // OpenAI-style input field.
        var payload = new
        {
            model,
            input = input.Length == 1 ? (object)input[0] : input
        };

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{endpoint}/v1/embeddings")
            {
                Content = JsonContent.Create(payload)
            };
            using var response = await client.SendAsync(request, ct);
            // A non-success status throws HttpRequestException, which the catch below turns into
            // InvalidOperationException.
            response.EnsureSuccessStatusCode();


            var body = await response.Content.ReadAsStringAsync(ct);

            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("data", out var data)
                || data.ValueKind != JsonValueKind.Array)
                throw new InvalidOperationException("TEI embeddings response has unsupported format.");

            // Vectors keep response order. An item without "embedding" makes GetProperty throw,
            // which the catch does not handle.
            var parsed = new List<float[]>();
            foreach (var item in data.EnumerateArray())
                parsed.Add(item.GetProperty("embedding").EnumerateArray().Select(e => (float)e.GetDouble()).ToArray());

            if (parsed.Count == 0)
                throw new InvalidOperationException("TEI embeddings response has unsupported format.");

            return parsed;
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is caught; cancellation and JSON parse errors reach the
            // caller unchanged.
            _logger.LogError(ex,
                "TEI embedding failed (model={Model}, endpoint={Endpoint})",
                _memoryOptions.Embedding.Model, _settings.TeiEndpoint);
            throw new InvalidOperationException(
                $"Embedding provider is unavailable: {ex.Message}", ex);
        }
    }

    internal static string NormalizeInput(string? s)
    {
        s = s?.Trim() ?? string.Empty;
        // Null becomes empty. The cut counts UTF-16 code units, so "  abc  " becomes "abc" and a
        // 9000-character text keeps its first 8000.
        return s.Length > 8000 ? s[..8000] : s;
    }
}
