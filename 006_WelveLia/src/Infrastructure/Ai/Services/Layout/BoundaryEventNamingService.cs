/*
 * Names the start or end event a process lacks, based on the label of its first or last function,
 * by asking the language model for a structured JSON answer. Both public methods follow the same
 * pattern: a guard for a missing or blank label, a prompt, a schema-constrained call,
 * normalisation, and a template fallback. A blank answer or a non-cancellation error both produce
 * the fallback, so the methods return a non-blank name unless the model's answer still trims to
 * non-blank text but ends up blank after normalisation.
 */
using WelveLia.AI.Services;
using WelveLia.Infrastructure.Ai.Models.Layout;
using Microsoft.Extensions.Logging;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Service for generating names for boundary events (start/end) using LLM
/// </summary>
public class BoundaryEventNamingService : IBoundaryEventNamingService
{
    private readonly ILLMService _llmService;
    private readonly ILogger<BoundaryEventNamingService> _logger;

    public BoundaryEventNamingService(
        ILLMService llmService,
        ILogger<BoundaryEventNamingService> logger)
    {
        _llmService = llmService;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<string> GenerateStartEventNameAsync(
        LayoutNode firstNode,
        CancellationToken ct)
    {
        // Without a label there is no context for the model, so a fixed default is returned and
        // the model is not called.
        if (firstNode == null || string.IsNullOrWhiteSpace(firstNode.Label))
        {
            return "Начало процесса";
        }

        try
        {
            var prompt = $@"Ты эксперт по моделированию бизнес-процессов в нотации EPC.

В процессе отсутствует начальное событие. Первым элементом является:
Функция: ""{firstNode.Label}""

Придумай краткое (2-4 слова) название для НАЧАЛЬНОГО СОБЫТИЯ, которое логично предшествует этой функции.

Начальное событие должно описывать условие или триггер, который инициирует процесс.
Примеры хороших названий: ""Заявка получена"", ""Клиент обратился"", ""Документ поступил"".";

            // The schema object is serialised on every call; its property names match the
            // JsonPropertyName attributes of EventNameResponse.
            var schemaJson = System.Text.Json.JsonSerializer.Serialize(JsonSchema);
            var response = await _llmService.CompleteStructured<EventNameResponse>(
                prompt,
                systemContext: "",
                schema: schemaJson,
                cancellationToken: ct
            ).ConfigureAwait(false);

            // A null response or a blank event name normalises to an empty string, which selects
            // the fallback below.
            var eventName = NormalizeEventName(response?.EventName);
            
            if (string.IsNullOrWhiteSpace(eventName))
            {
                return GenerateFallbackStartEventName(firstNode.Label);
            }

            // The model's reasoning is logged for diagnosis only; it never affects the returned
            // name.
            _logger.LogInformation(
                "Generated start event: '{EventName}' for node '{NodeLabel}'. Reasoning: {Reasoning}",
                eventName, firstNode.Label, response?.Reasoning);

            return eventName;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of producing a fallback name.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as a model or deserialisation error, falls back to a name
            // built from the label.
            _logger.LogWarning(ex, "Failed to generate start event name via AI, using fallback");
            return GenerateFallbackStartEventName(firstNode.Label);
        }
    }

    /// <inheritdoc />
    public async Task<string> GenerateEndEventNameAsync(
        LayoutNode lastNode,
        CancellationToken ct)
    {
        if (lastNode == null || string.IsNullOrWhiteSpace(lastNode.Label))
        {
            return "Процесс завершён";
        }

        try
        {
            var prompt = $@"Ты эксперт по моделированию бизнес-процессов в нотации EPC.

В процессе отсутствует конечное событие. Последним элементом является:
Функция: ""{lastNode.Label}""

Придумай краткое (2-4 слова) название для КОНЕЧНОГО СОБЫТИЯ, которое логично следует после этой функции.

Конечное событие должно описывать результат или состояние, которым завершается процесс.
Примеры хороших названий: ""Заявка обработана"", ""Документ утверждён"", ""Процесс завершён"".";

            var schemaJson = System.Text.Json.JsonSerializer.Serialize(JsonSchema);
            var response = await _llmService.CompleteStructured<EventNameResponse>(
                prompt,
                systemContext: "",
                schema: schemaJson,
                cancellationToken: ct
            ).ConfigureAwait(false);

            var eventName = NormalizeEventName(response?.EventName);
            
            if (string.IsNullOrWhiteSpace(eventName))
            {
                return GenerateFallbackEndEventName(lastNode.Label);
            }

            _logger.LogInformation(
                "Generated end event: '{EventName}' for node '{NodeLabel}'. Reasoning: {Reasoning}",
                eventName, lastNode.Label, response?.Reasoning);

            return eventName;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to generate end event name via AI, using fallback");
            return GenerateFallbackEndEventName(lastNode.Label);
        }
    }

    /// <summary>
    /// Cleans the model's answer into a single-line title: it strips surrounding whitespace and
    /// quote or punctuation characters, turns line breaks into spaces, cuts to 80 characters and
    /// capitalises. Example: "\"order received.\"" gives "Order received".
    /// </summary>
    private static string NormalizeEventName(string? response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return string.Empty;
        }

        // Remove quotes, extra whitespace
        var result = response.Trim()
            .Trim('"', '\'', '«', '»', '.', '!', '?')
            .Replace("\n", " ")
            .Replace("\r", " ");

        // Take only first line if multiple
        var lines = result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Line breaks were already replaced with spaces above, so this split normally yields the
        // whole string as one line.
        if (lines.Length > 0)
        {
            result = lines[0].Trim();
        }

        // Limit length to avoid overly long names
        if (result.Length > 80)
        {
            // Trim after the cut removes a space left at the 80-character boundary.
            result = result.Substring(0, 80).Trim();
        }

        // Ensure first letter is capitalized
        if (!string.IsNullOrEmpty(result))
        {
            // Only the first character is changed; the rest keeps the model's casing.
            result = char.ToUpper(result[0]) + result.Substring(1);
        }

        return result;
    }

    /// <summary>
    /// Template fallbacks prefix the node label; the blank check returns the same default as the
    /// public guard.
    /// </summary>
    private static string GenerateFallbackStartEventName(string firstNodeLabel)
    {
        if (string.IsNullOrWhiteSpace(firstNodeLabel))
        {
            return "Начало процесса";
        }

        return $"Начало: {firstNodeLabel}";
    }

    private static string GenerateFallbackEndEventName(string lastNodeLabel)
    {
        if (string.IsNullOrWhiteSpace(lastNodeLabel))
        {
            return "Процесс завершён";
        }

        return $"Завершено: {lastNodeLabel}";
    }

    /// <summary>
    /// Strict schema: both fields are required and extra properties are forbidden. This keeps the
    /// answer deserialisable into EventNameResponse.
    /// </summary>
    private static readonly object JsonSchema = new
    {
        name = "event_name_response",
        strict = true,
        schema = new
        {
            type = "object",
            properties = new
            {
                event_name = new
                {
                    type = "string",
                    description = "Event name in Russian (2-4 words)"
                },
                reasoning = new
                {
                    type = "string",
                    description = "Brief explanation for the chosen event name"
                }
            },
            required = new[] { "event_name", "reasoning" },
            additionalProperties = false
        }
    };
}
