using WelveLia.AI.Models.Interaction;

namespace WelveLia.Services.Intelligence;

/// <summary>
/// Builds the event payload sent to the frontend for a long-running AI operation
/// by either the synchronous chat path or the async resume path
/// (<see cref="ResumeSignalRSender"/>). One payload builder means the chat-thread UI receives an
/// identical event shape regardless of which path delivered it.
/// </summary>
public static class AiProgressPayload
{
    /// <summary>
    /// Builds an event payload for <paramref name="step"/>. Returns an anonymous object
    /// carrying the operation progress.
    /// </summary>
    public static object Build(AiOperationProgress step, string sessionId, string? messageId = null,
        Guid? parentMessageId = null, Guid? requestId = null) => new
        {
            requestId,
            messageId = messageId ?? Guid.NewGuid().ToString(),
            parentMessageId,
            sessionId,
            status = 1,
            stage = 1,
            commands = Array.Empty<object>(),
            message = string.Empty,
            authorRole = 2,
            type = EventType,
            progress = new
            {
                operation = step.Operation,
                stage = step.Stage,
                completed = step.Completed,
                total = step.Total,
                message = step.Message
            }
        };

    /// <summary>
    /// The chat path and ResumeSignalRSender both emit this type through Build, so changing it
    /// changes the event for both. Build stamps a fresh messageId when none is given, so separate
    /// progress events never share an id unless the caller passes one.
    /// </summary>
    public const string EventType = "operationProgress";
}
