/*
 * Executor that looks up a NotificationChannel by id, checks that it is active, picks the
 * IChannelTransport whose ChannelType matches, builds a payload and returns the transport's result
 * unchanged. Parameter, lookup and dispatch failures return a failed ActionResult before any
 * transport is called. The payload takes its process id from the channel and can be enriched from
 * the insight linked to the request.
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Discovery.Actions.Channels;
using System.Text.Json;

namespace WelveLia.AI.Services.Discovery.Actions.Executors;

/// <summary>
/// Отправляет уведомление через настроенный канал.
/// Параметры: channelId (Guid) — ID канала, messageTemplate (string, опционально) — шаблон сообщения.
///
/// Диспатчит к конкретному IChannelTransport по ChannelType
/// (Webhook, Email и т.п.).
/// </summary>
public sealed class SendNotificationExecutor : IActionExecutor
{
    private readonly AiDbContext _dbContext;
    private readonly ILogger<SendNotificationExecutor> _logger;
    private readonly Dictionary<string, IChannelTransport> _transportMap;

    public SendNotificationExecutor(
        AiDbContext dbContext,
        IEnumerable<IChannelTransport> transports,
        ILogger<SendNotificationExecutor> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
        // Keys ignore case, so a channel typed "webhook" reaches the transport that reports
        // "Webhook"; two transports whose types differ only by case make ToDictionary throw when
        // the executor is constructed.
        _transportMap = transports.ToDictionary(t => t.ChannelType, StringComparer.OrdinalIgnoreCase);
    }

    public string ActionType => "SendNotification";
    public string DefaultTier => "Notify";
    public string Description => "Отправить уведомление через настроенный канал (webhook)";
    public string ParametersDescription =>
        "channelId (обязательный) — ID канала; " +
        "messageTemplate (опциональный) — шаблон сообщения";

    public async Task<ActionResult> ExecuteAsync(PigActionRequest request, CancellationToken cancellationToken)
    {
        // 1. Парсинг параметров
        Dictionary<string, string> parameters;
        try
        {
            parameters = JsonSerializer.Deserialize<Dictionary<string, string>>(request.ParametersJson, CaseInsensitiveOptions) ?? [];
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Невалидный JSON параметров для SendNotification");
            return new ActionResult(false, "Невалидный JSON параметров");
        }

        if (!parameters.TryGetValue("channelId", out var channelIdStr) ||
            !Guid.TryParse(channelIdStr, out var channelId))
            return new ActionResult(false, "Отсутствует или невалидный параметр: channelId");

        // 2. Загружаем канал
        var channel = await _dbContext.NotificationChannels.FindAsync([channelId], cancellationToken);
        if (channel is null)
            return new ActionResult(false, $"Канал {channelId} не найден");

        if (!channel.IsActive)
            return new ActionResult(false, $"Канал \"{channel.Name}\" деактивирован");

        // 3. Диспатчим к транспорту
        if (!_transportMap.TryGetValue(channel.ChannelType, out var transport))
            return new ActionResult(false, $"Неизвестный тип канала: {channel.ChannelType}");

        // 4. Формируем payload
        var payload = await BuildPayloadAsync(request, channel.BusinessProcessId, parameters, cancellationToken);

        // Whatever the transport reports, success or failure, is logged and passed back to the
        // caller as is.
        var result = await transport.SendAsync(channel, payload, cancellationToken);

        _logger.LogInformation(
            "SendNotification через '{ChannelName}': {Success} — {Message}",
            channel.Name, result.Success, result.Message);

        return result;
    }

    /// <summary>
    /// Builds the payload from defaults (a fixed title, the messageTemplate parameter or an empty
    /// body, and severity Info). When the request links an insight that exists, its severity and
    /// title replace the defaults; for example, Severity "High" with Title "Queue spike" gives
    /// "[High] Queue spike".
    /// </summary>
    private async Task<NotificationPayload> BuildPayloadAsync(
        PigActionRequest request,
        Guid businessProcessId,
        Dictionary<string, string> parameters,
        CancellationToken ct)
    {
        var title = "Уведомление от EVVIVIO WelveLia";
        var body = parameters.GetValueOrDefault("messageTemplate", "");
        var severity = "Info";

        if (request.RelatedInsightId.HasValue)
        {
            var insight = await _dbContext.PigInsights.FindAsync([request.RelatedInsightId.Value], ct);
            if (insight is not null)
            {
                title = $"[{insight.Severity}] {insight.Title}";
                // The insight description is used only when no template was given, so an explicit
                // messageTemplate always wins.
                body = string.IsNullOrWhiteSpace(body) ? insight.Description : body;
                severity = insight.Severity;
            }
        }

        // The related insight id is passed on even when that insight was not found.
        return new NotificationPayload(title, body, severity, request.RelatedInsightId, businessProcessId);
    }

    /// <summary>
    /// Shared static options, used when reading the request's ParametersJson.
    /// </summary>
    private static readonly JsonSerializerOptions CaseInsensitiveOptions =
        new() { PropertyNameCaseInsensitive = true };
}
