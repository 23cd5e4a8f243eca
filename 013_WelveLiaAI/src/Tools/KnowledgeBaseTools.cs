using System.ComponentModel;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services;

namespace WelveLia.AI.Tools;

/// <summary>Knowledge-base search (process-management methodology) as an AI tool.</summary>
public class KnowledgeBaseTool(IServiceProvider serviceProvider)
{
    public IEnumerable<AITool> AsAITools()
    {
        yield return AIFunctionFactory.Create(SearchKnowledgeBase);
    }

    [Description("Searches the knowledge base on process management (BPM, BPMN, methodologies) and answers the question from the found fragments.")]
    public async Task<string> SearchKnowledgeBase(
        [Description("The question")] string query,
        CancellationToken cancellationToken = default)
    {
        await using var scope = serviceProvider.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IKnowledgeBaseService>()
            .SearchAndAnswerAsync(query, cancellationToken: cancellationToken);
    }
}

/// <summary>Answers from the indexed product documentation as an AI tool.</summary>
public class DocumentationTool(IServiceProvider serviceProvider)
{
    public IEnumerable<AITool> AsAITools()
    {
        yield return AIFunctionFactory.Create(AnswerFromDocsAsync);
    }

    [Description("Answers a question about the system's functions, settings and installation from its documentation.")]
    public async Task<string> AnswerFromDocsAsync(
        [Description("The question")] string question,
        [Description("Id of one documentation file to search in (GUID), or empty for all")] string? documentId = null,
        CancellationToken cancellationToken = default)
    {
        await using var scope = serviceProvider.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IKnowledgeBaseService>()
            .SearchAndAnswerAsync(question, filterDocumentId: Guid.TryParse(documentId, out var id) ? id : null, cancellationToken: cancellationToken);
    }
}

/// <summary>Reads the monitoring (comparison) rules of a business process and their last evaluations.</summary>
public class MonitorTool(IServiceProvider serviceProvider)
{
    public IEnumerable<AITool> AsAITools()
    {
        yield return AIFunctionFactory.Create(GetMonitoringStatus);
    }

    [Description("Lists the monitoring rules of a business process with their status, severity and last evaluation.")]
    public async Task<string> GetMonitoringStatus(
        [Description("Business Process ID (GUID)")] string businessProcessId,
        CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(businessProcessId, out var processId))
            return "❌ businessProcessId is not a GUID";
        await using var scope = serviceProvider.CreateAsyncScope();
        var rules = await scope.ServiceProvider.GetRequiredService<AiDbContext>().ComparisonRules.AsNoTracking()
            .Where(r => r.BusinessProcessId == processId)
            .OrderBy(r => r.Name)
            .ToListAsync(cancellationToken);
        if (rules.Count == 0)
            return "No monitoring rules.";
        var text = new StringBuilder();
        foreach (var r in rules)
            text.AppendLine($"- {r.Name} [{r.Status}, {r.Severity}]: evaluated {r.TimesEvaluated}×, triggered {r.TimesTriggered}×, last {r.LastEvaluatedAt:u}{(r.LastEvalError is null ? "" : ", error: " + r.LastEvalError)}");
        return text.ToString();
    }
}
