/*
 * Wraps an inner chat client so that each completed call, plain or streamed, is timed and its
 * token counts are handed to a usage logger. Both call paths forward to the inner client and pick
 * up usage, either from the response or from the usage contents in the stream. They then pass it,
 * with the elapsed time, to a shared tracking step. That step takes attribution from the scope
 * given at construction, falling back to the current ambient scope. It takes provider and model
 * from constructor values, falling back to the request options. A failing logger only produces a
 * warning, and the response reaches the caller either way.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.TokenTracking;

/// <summary>
/// Decorator around IChatClient that transparently records token usage for every LLM call.
/// Wraps any provider without changing agent or service code.
/// </summary>
public sealed class TokenTrackingChatClient(
    IChatClient innerClient,
    ITokenUsageLogger usageLogger,
    ILogger<TokenTrackingChatClient>? log = null,
    TokenOperationScope? operationScope = null,
    string? provider = null,
    string? modelId = null)
    : DelegatingChatClient(innerClient)
{
    public override async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // If the inner call throws, the exception propagates and no usage is recorded.
        var response = await base.GetResponseAsync(messages, options, cancellationToken);

        stopwatch.Stop();
        // Tracking is awaited before the response is returned, so the caller also waits for the
        // logger's write.
        await TrackUsageAsync(response.Usage, options, stopwatch.ElapsedMilliseconds, cancellationToken);

        return response;
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        UsageDetails? usageDetails = null;

        // Each update is passed through unchanged while it is scanned for usage.
        await foreach (var update in base.GetStreamingResponseAsync(messages, options, cancellationToken))
        {
            foreach (var content in update.Contents)
            {
                if (content is UsageContent usageContent)
                {
                    // If several updates carry usage, the last one seen wins, and updates without
                    // usage leave the earlier value in place.
                    usageDetails = usageContent.Details;
                }
            }

            yield return update;
        }

        // Reached only once the caller enumerates the stream to its end. The elapsed time includes
        // the time the caller spends between updates.
        stopwatch.Stop();
        await TrackUsageAsync(usageDetails, options, stopwatch.ElapsedMilliseconds, cancellationToken);
    }

    private async Task TrackUsageAsync(
        UsageDetails? usage,
        ChatOptions? options,
        long elapsedMs,
        CancellationToken cancellationToken)
    {
        // Because && binds tighter than ||, the entry is skipped only when usage is missing or
        // both counts are null or zero. Input 0 with output 12 is still logged.
        if (usage is null || usage.InputTokenCount is null or 0 && usage.OutputTokenCount is null or 0)
        {
            return;
        }

        var effectiveScope = operationScope ?? TokenOperationScope.Current;

        var entry = new TokenUsageEntry(
            OperationType: effectiveScope?.OperationType ?? "unknown",
            UserId: effectiveScope?.UserId,
            SessionId: effectiveScope?.SessionId,
            Provider: provider ?? ExtractProvider(options),
            ModelId: modelId ?? options?.ModelId,
            InputTokens: (int)(usage.InputTokenCount ?? 0),
            OutputTokens: (int)(usage.OutputTokenCount ?? 0),
            ExecutionTimeMs: elapsedMs);

        // The catch takes every exception, cancellation included, so logging can never fail the
        // chat call.
        try
        {
            await usageLogger.LogAsync(entry, cancellationToken);
        }
        catch (Exception ex)
        {
            // Never fail the actual LLM call because logging failed.
            log?.LogWarning(ex, "Не удалось записать token usage");
        }
    }

    private static string ExtractProvider(ChatOptions? options)
    {
        var modelId = options?.ModelId ?? "";
        // "openai/gpt-4o" gives "openai". A model id with no slash, or with a slash at index 0,
        // gives "unknown".
        var slashIndex = modelId.IndexOf('/');
        return slashIndex > 0 ? modelId[..slashIndex] : "unknown";
    }
}
