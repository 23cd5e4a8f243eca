/*
 * Estimates token counts with the o200k_base encoding and supplies context window sizes by model
 * id. String counts come straight from the encoder. Message counts add a fixed per-message
 * overhead to the tokens of text, of function-call names and JSON arguments, and of function
 * results; message lists add a per-request overhead on top. Window sizes come from a
 * case-insensitive table, matched first by exact id, then by the longest matching prefix, with
 * 32000 as the fallback.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Tiktoken;
using Tiktoken.Encodings;
using ChatMessage = Microsoft.Extensions.AI.ChatMessage;

namespace WelveLia.AI.Services.ConversationHistory;

public sealed class TiktokenEstimator : ITokenEstimator
{
    private readonly Encoder _encoding = new(new O200KBase());

    // Накладные расходы формата chat completion:
    // ~4 токена на сообщение (разметка роли/разделители) плюс 3 токена на ответ ассистента.
    private const int MessageOverhead = 4;
    private const int RequestOverhead = 3;

    /// <summary>
    /// ConversationWindowManager subtracts this from the window as room for the model's reply.
    /// </summary>
    public int ReservedForResponse { get; } = 4096;

    public int GetContextWindowSize(string modelId)
    {
        if (string.IsNullOrEmpty(modelId))
            return SafeDefaultContextWindow;

        // Точное совпадение
        if (ContextWindowSizes.TryGetValue(modelId, out var size))
            return size;

        // Префиксное совпадение ("gpt-4o-2024-08-06" → "gpt-4o")
        var bestLength = 0;
        var bestSize = SafeDefaultContextWindow;
        foreach (var (prefix, windowSize) in ContextWindowSizes)
        {
            // The longest key that starts the id wins, so when keys prefix one another the most
            // specific one matches.
            if (prefix.Length > bestLength && modelId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                bestLength = prefix.Length;
                bestSize = windowSize;
            }
        }

        return bestSize;
    }

    // Неизвестную модель считаем маленькой, а не огромной: лучше лишний раз
    // урезать историю, чем передать контекст, который модель не примет.
    private const int SafeDefaultContextWindow = 32_000;

    public int EstimateTokens(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        return _encoding.CountTokens(text);
    }

    public int EstimateTokens(ChatMessage message)
    {
        // Example: one text part of 10 tokens costs 4 + 10 = 14, and a list of two such messages
        // costs 3 + 28 = 31. Content types other than the three handled below add nothing.
        var tokens = MessageOverhead;

        foreach (var content in message.Contents)
        {
            tokens += content switch
            {
                TextContent t            => EstimateTokens(t.Text ?? ""),
                FunctionCallContent fc   => EstimateTokens(fc.Name ?? "")
                                          + EstimateTokens(SerializeArguments(fc.Arguments)),
                FunctionResultContent fr => EstimateTokens(SerializeResult(fr.Result)),
                _                        => 0
            };
        }

        return tokens;
    }

    public int EstimateTokens(IEnumerable<ChatMessage> messages)
    {
        var total = RequestOverhead;
        foreach (var msg in messages)
            total += EstimateTokens(msg);
        return total;
    }

    private static readonly FrozenDictionary<string, int> ContextWindowSizes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        // OpenAI
        ["gpt-4o"]           = 128_000,
        ["gpt-4o-mini"]      = 128_000,
        ["gpt-4.1"]          = 1_000_000,
        ["gpt-4.1-mini"]     = 1_000_000,
        ["gpt-4.1-nano"]     = 1_000_000,
        ["o3"]               = 200_000,
        ["o3-mini"]          = 200_000,
        ["o4-mini"]          = 200_000,
        // GigaChat
        ["GigaChat"]         = 8_000,
        ["GigaChat-Pro"]     = 32_000,
        ["GigaChat-Max"]     = 128_000,
        // Ollama (примерные)
        ["llama3.1"]         = 128_000,
        ["llama3.1:8b"]      = 128_000,
        ["llama3.1:70b"]     = 128_000,
        ["mistral"]          = 32_000,
        ["qwen2.5"]          = 128_000,
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    private static string SerializeArguments(IDictionary<string, object?>? arguments)
    {
        // Missing or empty arguments become an empty string and so count as zero tokens.
        if (arguments is null || arguments.Count == 0) return "";
        return JsonSerializer.Serialize(arguments);
    }

    private static string SerializeResult(object? result)
    {
        if (result is null) return "";
        // String results are counted as they are, without the quotes that JSON serialization would
        // add.
        if (result is string s) return s;
        return JsonSerializer.Serialize(result);
    }
}
