using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// Decorator над <see cref="IChatClient"/>, trace-ит LLM-вызовы:
/// каждый <see cref="GetResponseAsync"/> порождает <see cref="AgentTelemetry.LlmCallActivity"/>,
/// извлекает Function-/ToolCall-content и пишет записи через
/// <see cref="IAgentAuditWriter"/>. На active Activity добавляет Event
/// для каждого ToolCall/ToolResult — OpenTelemetry-конвенция.
/// </summary>
/// <remarks>
/// Каждый <c>GetResponseAsync</c> может породить ноль / один / много tool-вызовов
/// в одном ответе (parallel tool calls). Все они пишутся как отдельные записи
/// (Sequence каждой +1), но Activity остаётся одна.
/// </remarks>
public sealed class AuditTrailChatClient(
    IChatClient innerClient,
    IAgentAuditWriter auditWriter,
    AgentRunContext runContext,
    ILogger<AuditTrailChatClient> logger) : DelegatingChatClient(innerClient)
{
    public override async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var runId = runContext.RunId;

        // Запрос пришёл без active run-контекста (например, ad-hoc
        // probe вне Chat-эндпоинта) — просто проксируем.
        if (runId == Guid.Empty)
        {
            return await base.GetResponseAsync(messages, options, cancellationToken);
        }

        // Snapshot материализуем ОДИН раз ДО capture и base-call — иначе
        // lazy IEnumerable<ChatMessage> перечислялся бы дважды.
        var messageList = messages as IReadOnlyList<ChatMessage> ?? messages.ToList();

        // May be null when nothing listens on AgentTelemetry.Source. Every use below tolerates
        // null.
        var llmActivity = AgentTelemetry.Source.StartActivity(
            AgentTelemetry.LlmCallActivity, ActivityKind.Client);

        try
        {
            // ToolResult-content предыдущего шага приходит во входящих messages —
            // фиксируем его ДО вызова inner client. Дедуп по CallId через
            // AgentRunContext.CapturedToolResultIds.
            await CaptureToolResultsAsync(runId, messageList, llmActivity, cancellationToken);

            var response = await base.GetResponseAsync(messageList, options, cancellationToken);

            // Prefer response.ModelId — server-side ground truth, fallback на request options.
            if (llmActivity is not null)
            {
                // Uses the same model resolution as CaptureLlmCallAsync, so trace tags and the
                // audit entry agree.
                var resolvedModel = response.ModelId ?? options?.ModelId;
                llmActivity.SetTag(AgentTelemetry.TagModel, resolvedModel);
                llmActivity.SetTag(AgentTelemetry.TagSystem, ExtractProvider(resolvedModel));
                llmActivity.SetTag(AgentTelemetry.TagInputTokens, (int)(response.Usage?.InputTokenCount ?? 0));
                llmActivity.SetTag(AgentTelemetry.TagOutputTokens, (int)(response.Usage?.OutputTokenCount ?? 0));
            }

            // LlmCall is written before its tool calls, so it gets the lower Sequence. Reordering
            // these calls changes the order in the stored trail.
            await CaptureLlmCallAsync(runId, options, response, cancellationToken);
            await CaptureToolCallsAsync(runId, response, llmActivity, cancellationToken);
            return response;
        }
        finally
        {
            // Disposing ends the Activity even when the inner call throws. The exception still
            // propagates.
            llmActivity?.Dispose();
        }
    }

    /// <summary>
    /// Запись LlmCall: токены, model snapshot, instructions hash/preview.
    /// Cache read/write токены — если присутствуют в response.Usage.AdditionalCounts
    /// под ключами «CacheReadTokens» / «CacheWriteTokens».
    /// </summary>
    private async Task CaptureLlmCallAsync(
        Guid runId,
        ChatOptions? options,
        ChatResponse response,
        CancellationToken cancellationToken)
    {
        var modelId = response.ModelId ?? options?.ModelId;
        var provider = ExtractProvider(modelId);
        // Incremented before the write, so responseSequence is 1-based: the first call of a run
        // writes 1.
        runContext.LlmCallCount++;

        var inputTokens = (int)(response.Usage?.InputTokenCount ?? 0);
        var outputTokens = (int)(response.Usage?.OutputTokenCount ?? 0);

        var cacheRead = 0;
        var cacheWrite = 0;
        var additional = response.Usage?.AdditionalCounts;
        if (additional is not null)
        {
            if (additional.TryGetValue("CacheReadTokens", out var cachedRaw))
            {
                cacheRead = (int)cachedRaw;
            }

            if (additional.TryGetValue("CacheWriteTokens", out var cacheCreationRaw))
            {
                cacheWrite = (int)cacheCreationRaw;
            }
        }

        runContext.InputTokens += inputTokens;
        runContext.OutputTokens += outputTokens;
        runContext.CacheReadTokens += cacheRead;
        runContext.CacheWriteTokens += cacheWrite;
        // ??= keeps the first call's model and provider for the whole run.
        runContext.ModelId ??= modelId;
        runContext.Provider ??= provider;

        // Instructions hash/preview пишется только на первом непустом LlmCall
        // (последующие LlmCalls не должны затирать hash самого первого instructions —
        // AuditTrailChatClient может быть вызван N раз в loop-стратегии).
        string? hash = null;
        string? preview = null;
        // Only the first call with non-empty instructions stores a hash. Later calls pass null
        // hash and preview, which AgentAuditWriter drops from PayloadJson.
        if (runContext.InstructionsHash is null
            && !string.IsNullOrEmpty(options?.Instructions))
        {
            hash = HashInstructions(options.Instructions);
            preview = Preview(options.Instructions);
            runContext.InstructionsHash = hash;
        }

        await auditWriter.AppendAsync(
            runId,
            "LlmCall",
            new
            {
                responseSequence = runContext.LlmCallCount,
                model = modelId,
                provider,
                input = inputTokens,
                output = outputTokens,
                cacheRead,
                cacheWrite,
                instructionsHash = hash,
                instructionsPreview = preview
            },
            modelId: modelId,
            provider: provider,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Каждый FunctionCallContent в response.Messages превращается
    /// в ToolCall-запись. В response могут быть N tool-вызовов параллельно.
    /// Каждый записан под собственным seq.
    /// </summary>
    /// <remarks>
    /// Если <see cref="AgentRunContext.CapturedToolCallIds"/> УЖЕ
    /// содержит ключ вызова — AuditTrailChatClient больше НЕ пишет
    /// (первый capture «выигрывает»). При отсутствии CallId ключом служит
    /// <c>name:ToolCallCount</c>.
    /// </remarks>
    private async Task CaptureToolCallsAsync(
        Guid runId,
        ChatResponse response,
        Activity? activity,
        CancellationToken cancellationToken)
    {
        // Guards a null Messages collection, so a response without messages records no tool calls.
        var toolCalls = (response.Messages ?? Array.Empty<ChatMessage>())
            .SelectMany(message => message.Contents)
            .OfType<FunctionCallContent>();

        foreach (var call in toolCalls)
        {
            // The fallback key uses the count before increment. Two "search" calls without CallId
            // in one response become "search:0", then "search:1".
            var dedupKey = call.CallId ?? $"{call.Name}:{runContext.ToolCallCount}";
            if (!runContext.CapturedToolCallIds.Add(dedupKey))
            {
                continue; // Уже записан — bespoke writer догнал первым.
            }

            // Only newly captured calls advance the counter, so duplicates never inflate
            // ToolCallCount.
            runContext.ToolCallCount++;

            activity?.AddEvent(new ActivityEvent(
                AgentTelemetry.ToolCallEvent,
                tags: new ActivityTagsCollection
                {
                    [AgentTelemetry.TagToolName] = call.Name,
                    ["callId"] = call.CallId
                }));

            await auditWriter.AppendAsync(
                runId,
                "ToolCall",
                new
                {
                    toolCallId = call.CallId,
                    toolName = call.Name,
                    parameters = call.Arguments
                },
                toolName: call.Name ?? "<unknown>",
                cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// Каждый FunctionResultContent во входящих messages превращается
    /// в ToolResult-запись. Дедуп по <c>CallId</c> — если этот CallId уже
    /// записан, запись пропускается.
    /// </summary>
    private async Task CaptureToolResultsAsync(
        Guid runId,
        IReadOnlyList<ChatMessage> messages,
        Activity? activity,
        CancellationToken cancellationToken)
    {
        var toolResults = messages
            .SelectMany(message => message.Contents)
            .OfType<FunctionResultContent>();

        foreach (var result in toolResults)
        {
            // A result without CallId gets a fresh random key. It is never deduplicated and is
            // written every time it appears in incoming messages.
            var resultKey = result.CallId ?? Guid.NewGuid().ToString("N");
            if (!runContext.CapturedToolResultIds.Add(resultKey))
            {
                continue; // Bespoke writer догнал первым.
            }

            activity?.AddEvent(new ActivityEvent(
                AgentTelemetry.ToolResultEvent,
                tags: new ActivityTagsCollection { ["callId"] = result.CallId }));

            await auditWriter.AppendAsync(
                runId,
                "ToolResult",
                // FunctionResultContent.Result — это object? Если null — это
                // выход tool-метода без возврата (например, void-like), а не
                // ошибка — передаём null в payload, чтобы было видно факт.
                new { toolCallId = result.CallId, result = StringifyResult(result.Result) },
                cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// Example: "GigaChat-Pro" gives "GigaChat", "gpt-4o" gives "OpenAI", "acme/model-x" gives
    /// "acme". "model-x" and "/model" give null, because the slash must come after at least one
    /// character.
    /// </summary>
    private static string? ExtractProvider(string? modelId)
    {
        if (string.IsNullOrEmpty(modelId))
        {
            return null;
        }

        // Heuristic-префиксы по имени модели (GigaChat / OpenAI),
        // иначе — префикс до '/'.
        var lowered = modelId.ToLowerInvariant();
        // Checked before "gpt", so a name containing both maps to GigaChat. Matching ignores case,
        // but the slash prefix keeps its original case.
        if (lowered.Contains("gigachat")) return "GigaChat";
        if (lowered.Contains("gpt") || lowered.StartsWith("o1") || lowered.StartsWith("o3")) return "OpenAI";
        var slash = modelId.IndexOf('/');
        return slash > 0 ? modelId[..slash] : null;
    }

    private static string HashInstructions(string instructions)
    {
        // SHA256 — InstructionsHash позволяет сравнивать инструкции
        // без хранения их полного текста.
        var bytes = Encoding.UTF8.GetBytes(instructions);
        // Always 64 lowercase hex characters. Identical instructions always give the same hash.
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Text longer than 200 characters becomes its first 200 plus "…". A 250-character text yields
    /// 201 characters.
    /// </summary>
    private static string Preview(string instructions) =>
        instructions.Length <= 200 ? instructions : instructions[..200] + "…";

    /// <summary>
    /// FunctionResultContent.Result — object?.
    ///
    /// 1. null — возвращаем null.
    /// 2. string — возвращаем как есть.
    /// 3. Иначе — JsonSerializer.Serialize с default options;
    ///    fallback — object.ToString() при сбое.
    /// </summary>
    private string? StringifyResult(object? result)
    {
        if (result is null) return null;
        if (result is string str) return str;

        try
        {
            // Default options are used, not PayloadJsonOptions. The JSON text is then stored as a
            // string value inside the payload, so it appears escaped in PayloadJson.
            return JsonSerializer.Serialize(result);
        }
        catch (Exception ex)
        {
            logger.LogDebug(
                ex,
                "AuditTrailChatClient: не удалось сериализовать результат tool-call");
            // The fallback is the type's ToString, which may be only the type name.
            return result.ToString();
        }
    }
}
