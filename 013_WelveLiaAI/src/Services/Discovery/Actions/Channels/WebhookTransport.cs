/*
 * Sends a notification as a JSON POST to the URL read from the channel's ConfigJson and adds any
 * headers that config lists. Bad config, non-success status codes, client timeouts and
 * HttpRequestException all become a failed ActionResult instead of an exception. A cancellation
 * requested by the caller is not caught and still propagates.
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Graph;
using System.Text;
using System.Text.Json;

namespace WelveLia.AI.Services.Discovery.Actions.Channels;

/// <summary>
/// Транспорт для отправки уведомлений через Webhook (HTTP POST с JSON).
///
/// Ожидает ChannelConfig в формате JSON:
/// {
///   "url": "https://hooks.slack.com/services/T00.../B00.../...",
///   "headers": { "Authorization": "Bearer xxx" }
/// }
///
/// Формат тела: { "title", "body", "severity", "relatedInsightId", "businessProcessId", "timestamp" }
/// </summary>
public sealed class WebhookTransport : IChannelTransport
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<WebhookTransport> _logger;

    /// <summary>
    /// Shared static options let "url", "URL" or "Url" bind to the same property, and avoid
    /// building new options on each call.
    /// </summary>
    private static readonly JsonSerializerOptions CaseInsensitiveOptions =
        new() { PropertyNameCaseInsensitive = true };

    public WebhookTransport(
        IHttpClientFactory httpClientFactory,
        ILogger<WebhookTransport> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public string ChannelType => "Webhook";

    public async Task<ActionResult> SendAsync(
        NotificationChannel channel,
        NotificationPayload payload,
        CancellationToken cancellationToken)
    {
        WebhookConfig? config;
        try
        {
            config = JsonSerializer.Deserialize<WebhookConfig>(channel.ConfigJson, CaseInsensitiveOptions);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Невалидный ConfigJson для канала '{Name}'", channel.Name);
            return new ActionResult(false, "Невалидный ConfigJson канала");
        }

        // Deserialize returns null when ConfigJson is the JSON literal null, and a blank URL is
        // rejected before any request is built.
        if (config is null || string.IsNullOrWhiteSpace(config.Url))
            return new ActionResult(false, "URL не задан в конфигурации канала");

        // The timestamp uses the round-trip "O" format on a UTC time, so it ends in "Z"; both ids
        // are written as JSON strings, or as null when absent.
        var body = JsonSerializer.Serialize(new
        {
            title = payload.Title,
            body = payload.Body,
            severity = payload.Severity,
            relatedInsightId = payload.RelatedInsightId?.ToString(),
            businessProcessId = payload.BusinessProcessId,
            timestamp = DateTime.UtcNow.ToString("O")
        });

        // Settings for the client named "WebhookTransport", such as its timeout, come from how
        // that name is registered with the factory.
        var httpClient = _httpClientFactory.CreateClient("WebhookTransport");
        using var request = new HttpRequestMessage(HttpMethod.Post, config.Url)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        // Добавляем произвольные headers из конфигурации
        if (config.Headers is { Count: > 0 })
        {
            // TryAddWithoutValidation skips format checks on the values; a content header such as
            // Content-Type is not accepted on request headers, so it is dropped without an error.
            foreach (var (key, value) in config.Headers)
                request.Headers.TryAddWithoutValidation(key, value);
        }

        try
        {
            var response = await httpClient.SendAsync(request, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation(
                    "Webhook отправлен в '{Name}': {StatusCode}",
                    channel.Name, response.StatusCode);
                return new ActionResult(true, $"HTTP {(int)response.StatusCode}");
            }

            _logger.LogWarning(
                "Webhook ошибка '{Name}': {StatusCode}",
                channel.Name, response.StatusCode);
            return new ActionResult(false, $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This filter matches only when the caller's token was not cancelled, which means the
            // HttpClient's own timeout ended the request.
            _logger.LogWarning("Webhook таймаут для '{Name}'", channel.Name);
            return new ActionResult(false, "Таймаут при отправке webhook");
        }
        catch (HttpRequestException ex)
        {
            // Connection and DNS failures end up here, and the exception message is passed back in
            // the result.
            _logger.LogWarning(ex, "HTTP ошибка webhook '{Name}'", channel.Name);
            return new ActionResult(false, $"HTTP ошибка: {ex.Message}");
        }
    }

    /// <summary>
    /// Only "url" and "headers" are read from the config; any other properties in ConfigJson are
    /// ignored.
    /// </summary>
    private sealed class WebhookConfig
    {
        public string? Url { get; set; }
        public Dictionary<string, string>? Headers { get; set; }
    }
}
