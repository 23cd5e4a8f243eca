using System.Text.Json;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Intelligence;

namespace WelveLia.AI.Services.Watcher;

/// <summary>A watched task reached a terminal outcome.</summary>
public sealed record WatchTerminalEvent(
    Guid WatchedTaskId,
    Guid ConversationId,
    string TaskType,
    string Outcome,
    string? ErrorMessage,
    Dictionary<string, object?>? ResultContext);

/// <summary>
/// Resumes the conversation that registered a watched task: the outcome goes to the agent as a
/// turn of that conversation, and the agent's reply is sent to the conversation.
/// </summary>
public sealed class AgentResumeService(
    IResumeOrchestrator orchestrator,
    IResumeSignalRSender sender,
    ILogger<AgentResumeService> logger)
{
    public async Task ResumeAsync(WatchedTask watchedTask, WatchTerminalEvent watchEvent, CancellationToken cancellationToken)
    {
        var message = $"[watch] {watchEvent.TaskType} {watchedTask.ExternalTaskId}: {watchEvent.Outcome}"
            + (watchEvent.ErrorMessage is { Length: > 0 } error ? $" — {error}" : string.Empty)
            + (watchEvent.ResultContext is { Count: > 0 } context ? "\n" + JsonSerializer.Serialize(context) : string.Empty);

        var result = await orchestrator.ProcessResumeAsync(new IntelligenceOrchestratorRequest
        {
            SessionId = watchEvent.ConversationId,
            Message = message,
            UserId = watchedTask.UserId,
            PageId = watchedTask.PageId,
            DiscoveryContextId = watchedTask.DiscoveryContextId,
        }, cancellationToken);

        await sender.SendStructuredMessageAsync(watchEvent.ConversationId, result.Response.Message, cancellationToken);
        logger.LogInformation("Resume: {TaskType}/{TaskId} → conversation {ConversationId}",
            watchEvent.TaskType, watchedTask.ExternalTaskId, watchEvent.ConversationId);
    }
}
