/*
 * Pushes resumed AI replies and progress updates to the SignalR group of one conversation. Both
 * methods derive the group name from the conversation id and send on "onAiCallbackEvent". The
 * final reply is built inline with isResumed set, while progress goes through AiProgressPayload so
 * its shape matches the synchronous chat path.
 */
using WelveLia.AI.Services.Watcher;
using WelveLia.Common;
using WelveLia.Hubs;
using Microsoft.AspNetCore.SignalR;
using WelveLia.AI.Models.Interaction;

namespace WelveLia.Services.Intelligence;

/// <summary>
/// SignalR-based sender for <see cref="IResumeSignalRSender"/>, sending to the
/// server-side <c>Clients.Group(...)</c> target of the conversation.
/// </summary>
public sealed class ResumeSignalRSender : IResumeSignalRSender
{
    private readonly IHubContext<ActionHub> _hubContext;

    public ResumeSignalRSender(IHubContext<ActionHub> hubContext)
    {
        _hubContext = hubContext;
    }

    public async Task SendStructuredMessageAsync(
        Guid conversationId, string responseMessage, CancellationToken cancellationToken)
    {
        var targetGroup = ActionHubConstants.GroupNames.AiCallbackById(conversationId);
        // Status and stage are 2 here, against 1 in progress payloads, and every send gets a new
        // messageId.
        await _hubContext.Clients.Group(targetGroup).SendAsync(
            "onAiCallbackEvent",
            new
            {
                messageId = Guid.NewGuid().ToString(),
                sessionId = conversationId.ToString(),
                status = 2,
                stage = 2,
                commands = Array.Empty<object>(),
                message = responseMessage,
                authorRole = 2,
                isResumed = true
            },
            cancellationToken);
    }

    public async Task SendProgressAsync(
        Guid conversationId, string taskType, string externalTaskId, string? progressMessage,
        double? progressPercent, CancellationToken cancellationToken)
    {
        var targetGroup = ActionHubConstants.GroupNames.AiCallbackById(conversationId);
        // progressPercent is read as a fraction and scaled to whole percent. For example, 0.425
        // gives 42.5, which Math.Round's default to-even rounding turns into 42. A null value
        // gives 0.
        var progressInt = (int)Math.Round((progressPercent ?? 0d) * 100d);

        // No messageId is passed, so Build generates one. externalTaskId is carried in the Stage
        // field, and Total 0 marks a progress value that is unknown.
        await _hubContext.Clients.Group(targetGroup).SendAsync(
            "onAiCallbackEvent",
            AiProgressPayload.Build(
                new AiOperationProgress(
                    Operation: taskType,
                    Stage: externalTaskId,
                    Completed: progressInt,
                    Total: progressPercent.HasValue ? 100 : 0,
                    Message: progressMessage),
                sessionId: conversationId.ToString()),
            cancellationToken);
    }
}
