/*
 * Routes a workflow request by type name to an agent resolved from the service provider. Only the
 * CHAT type is handled, and it passes the user message to ChatAgent with a null second argument.
 * The session id is used only in log messages. Any failure, including an unknown type, is logged
 * with the type and session and then rethrown unchanged.
 */
using Microsoft.Agents.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.AI.Agents;

namespace WelveLia.AI.Orchestration;

/// <summary>
/// Orchestrates agent execution including chat workflow.
/// </summary>
public class AgentOrchestrator : IAgentOrchestrator
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<AgentOrchestrator> _logger;

    public AgentOrchestrator(
        IServiceProvider serviceProvider,
        ILogger<AgentOrchestrator> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task<AgentResponse> ExecuteWorkflowAsync(
        string workflowType,
        string userMessage,
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Executing workflow. Type: {WorkflowType}, SessionId: {SessionId}", 
            workflowType, sessionId);

        try
        {
            // Matching is case-insensitive through ToUpperInvariant, so "chat" and "Chat" both
            // select the chat workflow; any other value throws ArgumentException, which the catch
            // below logs and rethrows.
            AgentResponse response = workflowType.ToUpperInvariant() switch
            {
                "CHAT" => await ExecuteChatWorkflowAsync(userMessage, cancellationToken),
                _ => throw new ArgumentException($"Unknown workflow type: {workflowType}", nameof(workflowType))
            };

            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing workflow. Type: {WorkflowType}, SessionId: {SessionId}", 
                workflowType, sessionId);
            throw;
        }
    }

    /// <summary>
    /// Executes simple chat workflow using ChatAgent.
    /// </summary>
    private async Task<AgentResponse> ExecuteChatWorkflowAsync(
        string userMessage,
        CancellationToken cancellationToken)
    {
        var chatAgent = _serviceProvider.GetRequiredService<WelveLia.AI.Agents.ChatAgent>();
        AgentResponse response = await chatAgent.ExecuteAsync(userMessage, null, cancellationToken);
        return response;
    }

}
