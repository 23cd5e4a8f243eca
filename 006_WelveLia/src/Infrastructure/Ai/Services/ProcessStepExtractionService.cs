using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models;
using WelveLia.AI.Services;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Infrastructure.Ai.Models;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Фаза 1: шаги (задачи) подпроцесса из его in-scope фрагментов, в порядке выполнения. Шаги получают
/// новые GUID; следующие фазы (<see cref="ProcessElementsExtractionService"/>) ссылаются на них.
/// </summary>
public class ProcessStepExtractionService(ILogger<ProcessStepExtractionService> logger, ILLMService llmService)
{
    public async Task<List<ProcessStepDto>> ExtractStepsAsync(
        ProcessBoundary boundary,
        List<DocFragment> allFragments,
        CancellationToken ct,
        bool detailedDescriptions = false)
    {
        var fragmentsText = string.Join("\n\n---\n\n", allFragments
            .Where(f => boundary.InScopeFragmentIds.Contains(f.Id))
            .Select(f => $"[Fragment {f.Id}]\n{f.ContentPlain}"));
        if (string.IsNullOrWhiteSpace(fragmentsText))
        {
            logger.LogWarning("Empty context for subprocess: {Name}, skipping steps extraction", boundary.SubprocessName);
            return [];
        }

        var prompt = $@"Тебе дан набор фрагментов внутреннего регламента (русский язык), относящихся к подпроцессу ""{boundary.SubprocessName}"" (цель: {boundary.Goal}).
Извлеки шаги процесса (действия) в порядке выполнения, ТОЛЬКО описанные в тексте. Названия — на русском, в форме действия.
Для каждого шага: name, description ({(detailedDescriptions ? "подробно, 2-4 предложения" : "кратко, одно предложение")}), fragment_ids (GUID из маркеров [Fragment ...]), confidence от 0.0 до 1.0.

Фрагменты документов:
{fragmentsText}";

        var schema = System.Text.Json.JsonSerializer.Serialize(new
        {
            name = "process_steps_extraction",
            strict = true,
            schema = new
            {
                type = "object",
                properties = new
                {
                    steps = new
                    {
                        type = "array",
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                name = new { type = "string" },
                                description = new { type = "string" },
                                fragment_ids = new { type = "array", items = new { type = "string" } },
                                confidence = new { type = "number", minimum = 0.0, maximum = 1.0 }
                            },
                            required = new[] { "name", "description", "fragment_ids", "confidence" },
                            additionalProperties = false
                        }
                    }
                },
                required = new[] { "steps" },
                additionalProperties = false
            }
        });
        var analysis = await llmService.CompleteStructured<StepsAnalysisResponse>(prompt, "", schema, null, ct)
            ?? throw new InvalidOperationException("The language model returned no response for step extraction.");

        var steps = (analysis.Steps ?? [])
            .Where(s => !string.IsNullOrWhiteSpace(s.Name))
            .Select((s, i) => new ProcessStepDto
            {
                Id = Guid.NewGuid().ToString(),
                Name = s.Name!.Trim(),
                Description = s.Description ?? string.Empty,
                Type = "task",
                Properties = new Dictionary<string, object>
                {
                    ["order"] = i + 1,
                    ["confidence"] = (float)s.Confidence,
                    ["fragment_ids"] = s.FragmentIds ?? new List<string>()
                }
            })
            .ToList();

        logger.LogInformation("Extracted {Count} steps for subprocess '{Name}'", steps.Count, boundary.SubprocessName);
        return steps;
    }

    public class StepsAnalysisResponse
    {
        [JsonPropertyName("steps")] public List<StepAnalysisItem>? Steps { get; set; }
    }

    public class StepAnalysisItem
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("fragment_ids")] public List<string>? FragmentIds { get; set; }
        [JsonPropertyName("confidence")] public double Confidence { get; set; }
    }
}
