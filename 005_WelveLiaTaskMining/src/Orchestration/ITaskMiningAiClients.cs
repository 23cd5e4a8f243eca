namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// Resolves and constructs the AI clients used by the Task Mining orchestration host
/// from the current AI connection configuration.
/// </summary>
public interface ITaskMiningAiClients
{
    /// <summary>
    /// Resolves the AI connection once and constructs the clients from that resolution.
    /// <paramref name="includeChat"/> controls whether the chat client is included.
    /// </summary>
    Task<TaskMiningAiClients> CreateAsync(bool includeChat, CancellationToken cancellationToken);
}
