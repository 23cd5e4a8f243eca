namespace WelveLia.AI.Services.Watcher;

/// <summary>
/// Hranica medzi <see cref="IResumeOrchestrator"/> a transportnou vrstvou (SignalR).
/// </summary>
public interface IResumeSignalRSender
{
    /// <summary>
    /// Sends a structured message to the conversation. SendProgressAsync carries progress instead,
    /// and its progressPercent may be null.
    /// </summary>
    Task SendStructuredMessageAsync(
        Guid conversationId,
        string responseMessage,
        CancellationToken cancellationToken);

    /// <summary>
    /// Pošle priebeh sledovanej úlohy.
    /// </summary>
    Task SendProgressAsync(
        Guid conversationId,
        string taskType,
        string externalTaskId,
        string progressMessage,
        double? progressPercent,
        CancellationToken cancellationToken);
}
