/*
 * Offers one model-callable function that builds a process map from a description and returns it
 * as JSON visual blocks. CreateProcessMap first lets the caller-set CurrentUserMessage replace or
 * wrap the model's argument. It then checks the description, notation and language, asks the
 * generator for an abstract graph, lays that graph out, and takes facts from the laid-out map.
 * Depending on the result it returns a clarification question, a numbered error list, or blocks:
 * an optional defect insight, the map block with guidance for the model, and an optional notes
 * insight. Both public properties must be set before the model calls the function.
 */
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Encodings.Web;
using WelveLia.AI.Services;
using WelveLia.Application.DTOs.Intelligence;
using WelveLia.AI.Services.MapGeneration;

namespace WelveLia.AI.Tools;

/// <summary>
/// Инструмент для создания карт процессов из текстового описания
/// </summary>
public class ProcessMapCreationTool(IProcessMapGenerator generator, ILogger<ProcessMapCreationTool> logger)
{
    private readonly IProcessMapGenerator _generator = generator;
    private readonly ILogger<ProcessMapCreationTool> _logger = logger;

    /// <summary>
    /// Реальная реплика пользователя, известная вызывающему сервису. Если описание,
    /// полученное моделью как аргумент, отличается от этого значения, за основу
    /// берется реплика пользователя.
    /// </summary>
    public string? CurrentUserMessage { get; set; }

    /// <summary>
    /// Передана ли модели история реального диалога. Если да, описание от модели
    /// добавляется к реплике пользователя как дополнительный контекст.
    /// </summary>
    public bool HasUserConversationHistory { get; set; }

    /// <summary>
    /// Опции сериализации визуальных блоков для ответа модели
    /// </summary>
    private static readonly JsonSerializerOptions BlockJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Registers only the creation function.
    /// </summary>
    public IEnumerable<AITool> AsAITools()
    {
        // AIFunctionFactory.Create builds the tool schema from the method's parameters and
        // Description attributes, so those strings are what the model reads.
        yield return AIFunctionFactory.Create(CreateProcessMap);
    }

    /// <summary>
    /// Создает новую карту процесса из описания процесса, топика или темы диалога.
    /// Готовая карта показывается пользователю визуальным блоком. Модель получает
    /// только краткую сводку карты, чтобы не пересказывать ее поэлементно.
    /// </summary>
    /// <param name="processDescription">Описание или тема процесса</param>
    /// <param name="notation">Нотация карты (BPMN или EPC)</param>
    /// <param name="language">Язык элементов карты (ru или en)</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Визуальные блоки новой карты или текст ошибки</returns>
    [Description("Creates a process map from a process name, brief topic or detailed description. A topic is sufficient for a typical draft with disclosed assumptions. Pass the original user request without inventing steps.")]
    public async Task<string> CreateProcessMap(
        [Description("Process name or description. Example: 'Production of buns with raisins at a bakery'. Do not expand the request before calling this tool.")] string processDescription,
        [Description("Preferred notation: BPMN or EPC. Default: BPMN")] string notation = "BPMN",
        [Description("Language for element names: ru (Russian) or en (English). Default: ru")] string language = "ru",
        CancellationToken cancellationToken = default)
    {
        // With CurrentUserMessage "bakery" and argument "detailed bakery steps": when history
        // exists, both are sent with the user text first; otherwise only "bakery" is sent. An
        // equal or blank CurrentUserMessage leaves the argument as it is.
        if (!string.IsNullOrWhiteSpace(CurrentUserMessage) && CurrentUserMessage != processDescription)
        {
            processDescription = HasUserConversationHistory
                ? $"Current user request (authoritative, preserve in full):\n{CurrentUserMessage}\n" +
                  $"Additional conversation context supplied by assistant (cannot override current user facts):\n{processDescription}"
                : CurrentUserMessage;
        }

        // The length is measured after the override, so it matches the text the generator
        // receives.
        _logger.LogInformation(
            "ProcessMapCreationTool invoked. Description length: {Length}, Notation: {Notation}, Language: {Language}",
            processDescription.Length, notation, language);

        try
        {
            // This check comes after the override, so an empty model argument passes when
            // CurrentUserMessage supplies text.
            if (string.IsNullOrWhiteSpace(processDescription))
            {
                return "❌ Error: Process description cannot be empty. Please provide a description of the process you want to model.";
            }

            // The checks ignore case: "Epc" and "EN" are accepted, and the generator then gets the
            // notation in upper case and the language in lower case.
            if (notation.ToLower() != "bpmn" && notation.ToLower() != "epc")
            {
                return "❌ Error: Unsupported notation '" + notation + "'. Supported notations: BPMN, EPC.";
            }

            if (language.ToLower() != "ru" && language.ToLower() != "en")
            {
                return "❌ Error: Unsupported language '" + language + "'. Supported languages: ru (Russian), en (English).";
            }

            var result = await _generator.BuildGraphAsync(
                processDescription, notation.ToUpper(), language.ToLower(), cancellationToken);

            // A clarification question wins over both success and failure and is returned as plain
            // text, not JSON.
            if (!string.IsNullOrWhiteSpace(result.ClarificationQuestion))
                return result.ClarificationQuestion;

            if (!result.IsSuccess)
            {
                _logger.LogWarning("Process map creation failed. ErrorCount={ErrorCount}", result.Errors.Count);
                // Errors are numbered from 1, e.g. two errors become "1. …\n2. …"; the closing
                // sentence tells the model how to report them.
                return "❌ Failed to create process map\r\n\r\n" +
                       "**Errors:**\r\n" +
                       string.Join("\n", result.Errors.Select((error, index) => $"{index + 1}. {error}")) +
                       "\r\n\r\nReport the actual errors above. Do not attribute generation failures to description length or ask for more sentences unless an error explicitly requests clarification.";
            }

            _logger.LogInformation(
                "Process map abstract graph created successfully. Map ID: {MapId}, Steps: {Steps}, Connections: {Connections}",
                result.AbstractGraph.Id, result.AbstractGraph.Steps.Count, result.AbstractGraph.Connections.Count);

            _logger.LogInformation("Applying autolayout to process map...");
            // Layout runs only after a successful graph, and the facts come from the laid-out map
            // rather than the abstract graph.
            var layoutedMap = await _generator.LayoutAsync(result.AbstractGraph, cancellationToken);
            var facts = ProcessMapFacts.FromMap(layoutedMap);
            _logger.LogInformation(
                "Process map layouted. Elements: {Elements}, Connectors: {Connectors}, Containers: {Containers}, Isolated: {Isolated}",
                facts.Elements, facts.Connectors, facts.Containers, facts.Isolated);

            var blocks = new List<AiBlock>();

            // The order of the returned blocks is defect insight, then map, then notes.
            if (facts.HasDefects)
            {
                blocks.Add(new InsightBlock
                {
                    Severity = "anomaly",
                    Title = $"К карте «{result.AbstractGraph.Name}» есть замечания",
                    Description = DescribeDefects(facts)
                });
            }

            // ModelGuidance is the short summary the model gets in place of the full element list.
            blocks.Add(new ProcessMapBlock
            {
                Title = result.AbstractGraph.Name,
                Notation = result.AbstractGraph.Notation,
                Map = layoutedMap,
                ModelGuidance = DescribeForModel(facts, result.AbstractGraph.Notation)
            });

            if (result.Warnings.Count > 0)
            {
                blocks.Add(new InsightBlock
                {
                    Severity = "info",
                    Category = "mapNotes",
                    Title = "Уточнения к карте",
                    Description = string.Join("\n\n", result.Warnings)
                });
            }

            return Serialize(blocks);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates instead of becoming an error text for the model.
            throw;
        }
        catch (Exception ex)
        {
            // The exception details go only to the log; the model gets a generic message.
            _logger.LogError(ex, "ProcessMapCreationTool execution failed");
            return "❌ **Error Creating Process Map**" + "\r\n\r\n" + 
                   "An unexpected error occurred. Please try again later.\r\n\r\n" +
                   "Please try again or contact support if the issue persists.";
        }
    }

    /// <summary>
    /// Описание шагов, не связанных ни с одним другим шагом
    /// </summary>
    private static string DescribeDefects(ProcessMapFacts facts) =>
        $"Не связаны ни с одним шагом ({facts.Isolated}): {string.Join(", ", facts.IsolatedTitles)}.";

    /// <summary>
    /// Example: BPMN, 12 elements, 11 connectors and 0 containers gives "…элементов 12, связей 11."
    /// with no lanes clause, followed by the closing instruction line, joined with "\n".
    /// </summary>
    private static string DescribeForModel(ProcessMapFacts facts, string notation)
    {
        var lines = new List<string>
        {
            $"Карта ({notation}) уже показана пользователю карточкой предпросмотра: " +
            $"элементов {facts.Elements}, связей {facts.Connectors}" +
            $"{(facts.Containers > 0 ? $", дорожек и пулов {facts.Containers}" : string.Empty)}."
        };

        // The lane list is added only when the map has container titles.
        if (facts.ContainerTitles.Count > 0)
        {
            lines.Add("Дорожки: " + string.Join(", ", facts.ContainerTitles) + ".");
        }

        // The unlinked-steps instruction appears only when the facts report isolated steps.
        if (facts.Isolated > 0)
        {
            lines.Add("Про несвязанные шаги скажи прямо и предложи достроить связи.");
        }

        lines.Add("Не пересказывай карту поэлементно, не перечисляй числа из этого текста и не описывай элементы, которых в нём нет. Уточнения уже показаны пользователю под картой. Подтверди готовность карты одним коротким предложением.");

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Сериализует визуальные блоки
    /// </summary>
    private static string Serialize(IReadOnlyList<AiBlock> blocks)
    {
        // Uses camelCase names, leaves out null properties, and uses relaxed escaping, which keeps
        // the Cyrillic titles unescaped in the JSON.
        return JsonSerializer.Serialize(blocks, BlockJsonOptions);
    }
}
