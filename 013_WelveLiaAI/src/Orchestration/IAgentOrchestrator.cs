using Microsoft.Agents.AI;

namespace WelveLia.AI.Orchestration;

public interface IAgentOrchestrator
{
    Task<AgentResponse> ExecuteWorkflowAsync(string workflowType, string userMessage, Guid sessionId, CancellationToken cancellationToken = default);
}
