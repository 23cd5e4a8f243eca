using System.Text.Json;
using Microsoft.Extensions.AI;

namespace WelveLia.AI.Services;

/// <summary>A JSON reply parsed as T (null when it does not parse) and why generation stopped.</summary>
public sealed record StructuredCompletionResult<T>(T? Value, ChatFinishReason? FinishReason, UsageDetails? Usage);

/// <summary>Asks a chat client for a JSON reply within a timeout and output budget and parses it.</summary>
public static class StructuredChatCompletion
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<T?> CompleteAsync<T>(IChatClient chatClient, IList<ChatMessage> messages, TimeSpan timeout, int maxOutputTokens, CancellationToken cancellationToken)
        => (await CompleteWithMetadataAsync<T>(chatClient, messages, timeout, maxOutputTokens, cancellationToken)).Value;

    public static async Task<StructuredCompletionResult<T>> CompleteWithMetadataAsync<T>(IChatClient chatClient, IList<ChatMessage> messages, TimeSpan timeout, int maxOutputTokens, CancellationToken cancellationToken)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(timeout);
        var response = await chatClient.GetResponseAsync(messages,
            new ChatOptions { MaxOutputTokens = maxOutputTokens, ResponseFormat = ChatResponseFormat.Json }, cts.Token);
        return new(Parse<T>(response.Text), response.FinishReason, response.Usage);
    }

    private static T? Parse<T>(string text)
    {
        foreach (var candidate in new[] { text, ExtractJsonObject(text) })
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            try { return JsonSerializer.Deserialize<T>(candidate, Json); } catch (JsonException) { }
        }
        return default;
    }

    /// <summary>The outermost {...} of a reply wrapped in prose or code fences, or null.</summary>
    public static string? ExtractJsonObject(string text)
    {
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        return start >= 0 && end > start ? text[start..(end + 1)] : null;
    }
}
