using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Agents;
using WelveLia.AI.Infrastructure;
using WelveLia.AI.Models;
using WelveLia.AI.Workflows;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;

namespace WelveLia.AI.Services.MapGeneration;

/// <summary>
/// Builds the abstract process graph with the multi-agent creation workflow on the given chat client,
/// checks it with <see cref="BpmnGraphValidator"/>, and lays it out through the notation layout service.
/// </summary>
public sealed class ProcessMapGenerator(IServiceProvider serviceProvider, IChatClient chatClient) : IProcessMapGenerator
{
    public async Task<ProcessMapCreationResult> BuildGraphAsync(string description, string notation, string language, CancellationToken cancellationToken)
    {
        var workflow = new ProcessMapCreationWorkflow(
            new ProcessMapAgentFactory(chatClient, serviceProvider.GetRequiredService<IVectorStoreService>(),
                serviceProvider.GetRequiredService<ILogger<ProcessMapAgentFactory>>()),
            serviceProvider.GetRequiredService<ILogger<ProcessMapCreationWorkflow>>());
        var result = await workflow.CreateProcessMapAsync(description, notation, language, cancellationToken);
        var decision = BpmnGraphValidator.Validate(result);
        if (decision.Question is not null) result.ClarificationQuestion = decision.Question;
        if (decision.ErrorCode is not null)
        {
            result.IsSuccess = false;
            result.Errors.Add(decision.ErrorCode);
        }
        return result;
    }

    /// <summary>A document is a longer description: the same workflow reads it as the user's request.</summary>
    public Task<ProcessMapCreationResult> BuildGraphFromDocumentAsync(string description, string notation, string language, CancellationToken cancellationToken)
        => BuildGraphAsync(description, notation, language, cancellationToken);

    public Task<MapDto> LayoutAsync(ProcessMapDto map, CancellationToken cancellationToken)
        => serviceProvider.GetRequiredService<IProcessMapLayoutService>().ApplyLayoutAsync(map, cancellationToken);
}
