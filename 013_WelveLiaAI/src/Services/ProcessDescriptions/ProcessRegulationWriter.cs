using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Interaction;
using WelveLia.AI.Services.ConversationHistory;
using WelveLia.Application.DTOs.ProcessModeling.Snapshots;

namespace WelveLia.AI.Services.ProcessDescriptions;

/// <summary>
/// Writes the regulation of one map: each fact part gets its regulation sections from the model, the
/// sections are merged by number, and a merged text over the compose budget is condensed in one more call.
/// </summary>
internal sealed class ProcessRegulationWriter(IChatClient chatClient, ITokenEstimator tokens, ProcessDescriptionOptions options, ILogger logger)
{
    private const string Instructions = """
        You write a process regulation from the JSON facts of a process model. Use only the facts.
        Answer with JSON: {"language","generatedLabel","incompleteWarning","notSpecifiedLabel","coveredFactIds":[ids of every fact given],
        "sections":[{"number","title","text"}]}. Section numbers: 1 purpose, 2 boundaries, 3 participants, 4 inputs and outputs,
        5 scenario, 6 data, 7 interactions, 8 rules, 9 exceptions, 10 KPI and SLA, 11 model remarks, 12 summary.
        Write section 1 always; write the others only where the facts say something for them.
        """;

    public async Task<DescriptionDocument?> WriteAsync(
        ProcessModelSnapshot snapshot, ProcessModelPlanner planner, AiRequestContext request,
        IReadOnlyList<IReadOnlyList<ProcessModelFact>> parts, int maxOutputBudget, int composeBudget,
        IProgress<AiOperationProgress>? progress, CancellationToken ct)
    {
        var responses = new List<DescriptionFragmentResponse>();
        string? language = null;
        for (var i = 0; i < parts.Count; i++)
        {
            progress?.Report(new("process-description", "writing", i, parts.Count, snapshot.Title));
            var fragment = ProcessModelPlanner.Serialize(planner.BuildFragment(parts[i]));
            var response = await CompleteAsync(language, fragment, maxOutputBudget, ct);
            if (response?.Sections is null || response.Sections.Count == 0)
            {
                logger.LogWarning("Регламент «{Title}»: часть {Part} из {Parts} не построена", snapshot.Title, i + 1, parts.Count);
                return null;
            }
            language ??= response.Language;
            responses.Add(response);
        }
        if (responses.Count == 0) return null;

        var sections = responses.SelectMany(r => r.Sections)
            .GroupBy(s => s.Number).OrderBy(g => g.Key)
            .Select(g => new DescriptionSection(g.Key, g.First().Title, string.Join("\n\n", g.Select(s => s.Text))))
            .ToList();
        if (responses.Count > 1 && tokens.EstimateTokens(string.Concat(sections.Select(s => s.Title + s.Text))) > composeBudget)
        {
            // The merged parts repeat each other; one more call condenses them section by section.
            var composed = await CompleteAsync(language, System.Text.Json.JsonSerializer.Serialize(sections), maxOutputBudget, ct);
            if (composed?.Sections is { Count: > 0 }) sections = [.. composed.Sections.OrderBy(s => s.Number)];
        }
        var first = responses[0];
        return new DescriptionDocument(first.Language, snapshot.Title ?? string.Empty, first.GeneratedLabel, first.IncompleteWarning, sections);
    }

    private async Task<DescriptionFragmentResponse?> CompleteAsync(string? language, string input, int outputBudget, CancellationToken ct)
        => await StructuredChatCompletion.CompleteAsync<DescriptionFragmentResponse>(chatClient,
            [new(ChatRole.System, Instructions + (language is null ? "" : $"\nUse the same answer language: {language}.")), new(ChatRole.User, input)],
            TimeSpan.FromSeconds(options.TimeoutSeconds), outputBudget, ct);
}
