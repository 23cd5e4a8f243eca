/*
 * Delivers one comparison alert through four independent steps: a hub broadcast for the rule's
 * business process, an in-app bell notification, an optional chat message and an optional external
 * notification channel. Each step catches its own exceptions, so one failed delivery does not stop
 * the later ones. The outcomes of the bell, chat and channel steps are gathered into a dictionary
 * of "ok", "skipped: …" or "fail: …" strings. That dictionary is serialized into the alert's
 * DeliveryStatusJson and saved through the shared database context.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Discovery.Actions;
using WelveLia.AI.Services.Discovery.Actions.Channels;
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Services.Watcher;

namespace WelveLia.AI.Services.Comparison.Monitoring;

/// <summary>
/// Доставляет одно <c>ComparisonRuleAlert</c> по независимым каналам и записывает <c>DeliveryStatus</c>.
/// </summary>
public sealed class ComparisonAlertDispatcher : IComparisonAlertDispatcher
{
    /// <summary>
    /// Serves two roles: it reads the baseline snapshot and the notification channel, and it saves
    /// the alert. The DeliveryStatusJson change reaches the database only if the alert entity is
    /// tracked by this same context.
    /// </summary>
    private readonly AiDbContext _dbContext;
    private readonly IAiInAppNotifier _inAppNotifier;
    private readonly IResumeSignalRSender _chatSender;
    /// <summary>
    /// DeliverChannelAsync takes the first transport whose ChannelType equals the channel's type.
    /// If two transports share a type, the one enumerated first wins.
    /// </summary>
    private readonly IEnumerable<IChannelTransport> _channelTransports;
    private readonly IIntelligenceHubBroadcaster _hubBroadcaster;
    private readonly ILogger<ComparisonAlertDispatcher> _logger;

    public ComparisonAlertDispatcher(
        AiDbContext dbContext,
        IAiInAppNotifier inAppNotifier,
        IResumeSignalRSender chatSender,
        IEnumerable<IChannelTransport> channelTransports,
        IIntelligenceHubBroadcaster hubBroadcaster,
        ILogger<ComparisonAlertDispatcher> logger)
    {
        _dbContext = dbContext;
        _inAppNotifier = inAppNotifier;
        _chatSender = chatSender;
        _channelTransports = channelTransports;
        _hubBroadcaster = hubBroadcaster;
        _logger = logger;
    }

    /// <summary>
    /// Steps run one after another in a fixed order, and every step is awaited before the next
    /// starts. Nothing in the method rethrows a delivery error, so only the final save can fail the
    /// call.
    /// </summary>
    public async Task DispatchAsync(ComparisonRuleAlert alert, ComparisonRule rule, CancellationToken cancellationToken)
    {
        // Keys are "bell", "chat" and "channel". If Notify is not exactly "Chat", "Channel" or
        // "Both", the chat and channel keys are left out rather than recorded as skipped.
        var status = new Dictionary<string, string>();

        // 1) BP-broadcast (свой try/catch).
        try
        {
            // The broadcast result is only logged on failure and never appears in the status
            // dictionary.
            await _hubBroadcaster.SendComparisonAlertRaisedAsync(
                rule.BusinessProcessId,
                new ComparisonAlertRaisedPayload(
                    alert.Id, rule.Id, rule.BusinessProcessId, alert.Severity, alert.Title, alert.TriggeredAt),
                cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "ComparisonAlert {AlertId}: сбой BP-broadcast", alert.Id);
        }

        // 2) Колокольчик AI-приложения (всегда).
        try
        {
            // The bell step runs regardless of rule.Notify and goes to the rule owner, with the
            // alert id attached.
            await _inAppNotifier.NotifyAsync(
                new AiInAppNotification(rule.OwnerUserId, 0, alert.Title, alert.Body, alert.Id),
                cancellationToken);
            status["bell"] = "ok";
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "ComparisonAlert {AlertId}: сбой колокольчика", alert.Id);
            // The exception message is kept in the status, so the stored JSON shows why delivery
            // failed, e.g. {"bell":"fail: timeout"}.
            status["bell"] = $"fail: {exception.Message}";
        }

        // 3) Чат.
        if (rule.Notify is "Chat" or "Both")
            status["chat"] = await DeliverChatAsync(alert, rule, cancellationToken);

        // 4) Внешний канал.
        if (rule.Notify is "Channel" or "Both")
            status["channel"] = await DeliverChannelAsync(alert, rule, cancellationToken);

        // DeliveryStatus JSON + SaveChanges.
        alert.DeliveryStatusJson = JsonSerializer.Serialize(status);
        // The save runs even when every delivery failed. Any other pending changes tracked by the
        // context are saved along with it.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    private async Task<string> DeliverChatAsync(ComparisonRuleAlert alert, ComparisonRule rule, CancellationToken cancellationToken)
    {
        // A rule with no conversation yields "skipped", which is distinct from "fail".
        if (rule.ConversationId is null)
            return "skipped: правило не привязано к чату";

        try
        {
            // Вид отклонения: conformance vs drift.
            var baseline = await _dbContext.ProcessSnapshots
                .FirstOrDefaultAsync(snapshot => snapshot.Id == alert.BaselineSnapshotId, cancellationToken);
            // A baseline whose SourceKind is "bpmn-derived" gives "conformance". Any other kind,
            // and a baseline id with no matching snapshot, gives "drift".
            var deviationKind = baseline?.SourceKind == "bpmn-derived" ? "conformance" : "drift";

            // The anonymous object is serialized with property names exactly as written (alertId,
            // baselineSnapshotId, …), and these names form the JSON inside the chat marker.
            var actionPayload = JsonSerializer.Serialize(new
            {
                alertId = alert.Id,
                baselineSnapshotId = alert.BaselineSnapshotId,
                candidateSnapshotId = alert.CandidateSnapshotId,
                title = alert.Title,
                deviationKind,
            });

            // Текст alert.Body плюс маркер <!--COMPARISON:{json}--> в скрытом комментарии.
            var messageText = $"{alert.Body}\n<!--COMPARISON:{actionPayload}-->";
            // The message is the alert body followed by a hidden HTML comment, e.g.
            // "Body\n<!--COMPARISON:{"alertId":…,"deviationKind":"drift"}-->". The visible text
            // therefore stays unchanged.
            await _chatSender.SendStructuredMessageAsync(rule.ConversationId.Value, messageText, cancellationToken);
            return "ok";
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "ComparisonAlert {AlertId}: сбой доставки в чат", alert.Id);
            return $"fail: {exception.Message}";
        }
    }

    private async Task<string> DeliverChannelAsync(ComparisonRuleAlert alert, ComparisonRule rule, CancellationToken cancellationToken)
    {
        // Missing configuration or a missing channel record counts as "skipped". A missing
        // transport or a send error counts as "fail".
        if (rule.NotificationChannelId is null)
            return "skipped: канал не задан";

        try
        {
            var channel = await _dbContext.NotificationChannels
                .FirstOrDefaultAsync(item => item.Id == rule.NotificationChannelId.Value, cancellationToken);
            if (channel is null)
                return "skipped: канал не найден";

            var transport = _channelTransports.FirstOrDefault(item => item.ChannelType == channel.ChannelType);
            if (transport is null)
                return $"fail: нет транспорта для типа {channel.ChannelType}";

            var payload = new NotificationPayload(
                alert.Title,
                alert.Body,
                alert.Severity,
                null,
                rule.BusinessProcessId);
            var result = await transport.SendAsync(channel, payload, cancellationToken);
            // Transports report failure through the result object, while thrown exceptions are
            // caught below. Both end up as "fail: …".
            return result.Success ? "ok" : $"fail: {result.Message}";
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "ComparisonAlert {AlertId}: сбой доставки в канал", alert.Id);
            return $"fail: {exception.Message}";
        }
    }
}
