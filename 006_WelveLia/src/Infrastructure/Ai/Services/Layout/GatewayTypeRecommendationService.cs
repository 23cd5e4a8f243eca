/*
 * Asks an LLM whether a gateway joining or splitting several EPC layout nodes should be AND, OR or
 * XOR, and maps the answer to an EpcNodeKind. DetermineGatewayTypeAsync checks its input, builds a
 * Russian prompt from node kinds and labels through BuildPrompt and GetNodeTypeDisplay, requests
 * structured output against a fixed JSON schema, and parses the returned string with
 * ParseGatewayType. Every path other than cancellation that cannot produce a clear answer falls
 * back to XorGateway.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Services;
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

namespace WelveLia.Infrastructure.Ai.Services.Layout
{
    /// <summary>
    /// AI-powered gateway type recommendation service.
    /// Uses LLM to determine appropriate gateway type (XOR/OR/AND) based on process context.
    /// </summary>
    public class GatewayTypeRecommendationService : IGatewayTypeRecommendationService
    {
        private readonly ILLMService _llmService;
        private readonly ILogger<GatewayTypeRecommendationService> _logger;

        // JSON schema for structured output
        private static readonly object JsonSchema = new
        {
            name = "gateway_type_recommendation",
            strict = true,
            schema = new
            {
                type = "object",
                properties = new
                {
                    gateway_type = new
                    {
                        type = "string",
                        @enum = new[] { "AND", "OR", "XOR" },
                        description = "Recommended gateway type based on process context"
                    },
                    reasoning = new
                    {
                        type = "string",
                        description = "Brief explanation for the chosen gateway type"
                    }
                },
                required = new[] { "gateway_type", "reasoning" },
                additionalProperties = false
            }
        };

        public GatewayTypeRecommendationService(
            ILLMService llmService,
            ILogger<GatewayTypeRecommendationService> logger)
        {
            _llmService = llmService;
            _logger = logger;
        }

        /// <inheritdoc />
        public async Task<EpcNodeKind> DetermineGatewayTypeAsync(
            LayoutNode[] sourceNodes,
            LayoutNode targetNode,
            bool isJoin,
            CancellationToken ct)
        {
            // Missing or empty sources or a null target return XorGateway without calling the LLM.
            if (sourceNodes == null || sourceNodes.Length == 0 || targetNode == null)
            {
                _logger.LogWarning("Invalid input for gateway type determination");
                return EpcNodeKind.XorGateway; // Safe default
            }

            // If only one source node, no gateway needed (should not happen, but handle gracefully)
            if (sourceNodes.Length == 1)
            {
                _logger.LogDebug("Single source node, using XOR gateway as default");
                return EpcNodeKind.XorGateway;
            }

            try
            {
                // Build prompt with node labels and context
                var prompt = BuildPrompt(sourceNodes, targetNode, isJoin);

                // Call LLM with structured output
                var schemaJson = JsonSerializer.Serialize(JsonSchema);
                // The anonymous schema object is serialised on every call; the verbatim @enum
                // member becomes the JSON key enum, limiting gateway_type to AND, OR or XOR, and
                // strict mode with additionalProperties false asks for exactly the two required
                // fields.
                var recommendation = await _llmService.CompleteStructured<GatewayTypeRecommendation>(
                    prompt,
                    "",  // No system prompt needed - prompt is self-contained
                    schemaJson,
                    null,
                    ct).ConfigureAwait(false);

                // A null result is treated as a soft failure and maps to XOR, the same outcome as
                // an exception.
                if (recommendation == null)
                {
                    _logger.LogWarning("LLM returned null recommendation, using XOR fallback");
                    return EpcNodeKind.XorGateway;
                }

                // The schema already restricts the value, but ParseGatewayType still normalises
                // case and spacing and maps anything else to XOR.
                var gatewayKind = ParseGatewayType(recommendation.GatewayType);

                _logger.LogInformation(
                    "AI recommended {GatewayType} for {NodeCount} nodes ({Direction}). Reasoning: {Reasoning}",
                    gatewayKind,
                    sourceNodes.Length,
                    isJoin ? "join" : "split",
                    recommendation.Reasoning);

                return gatewayKind;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown before the general catch, so a cancelled request
                // reaches the caller instead of being turned into an XOR result.
                throw; // Don't catch cancellation
            }
            catch (Exception ex)
            {
                // Any other exception from prompt building, the LLM call or parsing is logged as a
                // warning and answered with XOR, so these failures never reach the caller.
                _logger.LogWarning(ex, "Failed to determine gateway type via AI, using XOR fallback");
                return EpcNodeKind.XorGateway; // Safe fallback
            }
        }

        /// <summary>
        /// Builds prompt for LLM with node labels and process context.
        /// </summary>
        private string BuildPrompt(LayoutNode[] sourceNodes, LayoutNode targetNode, bool isJoin)
        {
            // The prompt is written in Russian and gives the model the three gateway meanings,
            // each with one example, before describing the situation.
            var sb = new StringBuilder();

            sb.AppendLine("Ты эксперт по моделированию бизнес-процессов в нотации EPC (Event-driven Process Chain).");
            sb.AppendLine("Определи оптимальный тип шлюза на основе контекста процесса.");
            sb.AppendLine();
            sb.AppendLine("Правила выбора:");
            sb.AppendLine("- AND: все ветви выполняются параллельно (например: отправка документа И в архив, И клиенту)");
            sb.AppendLine("- OR: одна или несколько ветвей могут выполняться (например: уведомление по email ИЛИ SMS ИЛИ оба)");
            sb.AppendLine("- XOR: только одна ветвь выполняется (например: заявка одобрена ИЛИ отклонена)");
            sb.AppendLine();

            // For a join, every source is listed with a 1-based number, so three incoming
            // functions become entries 1 to 3, followed by the target.
            if (isJoin)
            {
                // JOIN scenario: multiple sources converge (function → gateway → event)
                sb.AppendLine("Ситуация: несколько элементов сходятся к одному (JOIN/СЛИЯНИЕ)");
                sb.AppendLine();
                sb.AppendLine("Входящие элементы:");
                for (int i = 0; i < sourceNodes.Length; i++)
                {
                    var node = sourceNodes[i];
                    // Labels are inserted inside double quotes as they are, without escaping.
                    sb.AppendLine($"  {i + 1}. {GetNodeTypeDisplay(node)}: \"{node.Label}\"");
                }
                sb.AppendLine();
                sb.AppendLine($"Целевой элемент: {GetNodeTypeDisplay(targetNode)}: \"{targetNode.Label}\"");
            }
            else
            {
                // SPLIT scenario: one source splits to multiple (event → gateway → functions)
                var sourceNode = sourceNodes[0];
                // A split prompt shows only sourceNodes[0] and the given target, marked as one of
                // several outgoing elements; further entries in sourceNodes are not included.
                sb.AppendLine("Ситуация: один элемент разветвляется на несколько (SPLIT/РАЗВЕТВЛЕНИЕ)");
                sb.AppendLine();
                sb.AppendLine($"Исходный элемент: {GetNodeTypeDisplay(sourceNode)}: \"{sourceNode.Label}\"");
                sb.AppendLine();
                sb.AppendLine("Один из исходящих элементов:");
                sb.AppendLine($"  - {GetNodeTypeDisplay(targetNode)}: \"{targetNode.Label}\"");
                sb.AppendLine("  - (и другие элементы процесса)");
            }

            sb.AppendLine();
            sb.AppendLine("Проанализируй семантику названий и определи тип шлюза: AND, OR или XOR.");

            return sb.ToString();
        }

        /// <summary>
        /// Parses gateway type string from LLM response.
        /// </summary>
        private EpcNodeKind ParseGatewayType(string gatewayType)
        {
            // Null, empty or whitespace maps to XOR; otherwise matching ignores case and
            // surrounding spaces, so " and " gives AndGateway and "NONE" gives XorGateway.
            if (string.IsNullOrWhiteSpace(gatewayType))
            {
                return EpcNodeKind.XorGateway;
            }

            return gatewayType.Trim().ToUpperInvariant() switch
            {
                "AND" => EpcNodeKind.AndGateway,
                "OR" => EpcNodeKind.OrGateway,
                "XOR" => EpcNodeKind.XorGateway,
                _ => EpcNodeKind.XorGateway // Default
            };
        }

        /// <summary>
        /// Gets display string for a node's kind for use in prompts.
        /// </summary>
        private string GetNodeTypeDisplay(LayoutNode node)
        {
            // The kind comes from EpcNodeClassifier.Classify; each known kind maps to a Russian
            // display name, and any other kind gets the generic Russian word for element.
            var kind = EpcNodeClassifier.Classify(node);
            return kind switch
            {
                EpcNodeKind.StartEvent => "Начальное событие",
                EpcNodeKind.EndEvent => "Конечное событие",
                EpcNodeKind.IntermediateEvent => "Событие",
                EpcNodeKind.Function => "Функция",
                EpcNodeKind.AndGateway => "Шлюз AND",
                EpcNodeKind.OrGateway => "Шлюз OR",
                EpcNodeKind.XorGateway => "Шлюз XOR",
                _ => "Элемент"
            };
        }
    }
}
