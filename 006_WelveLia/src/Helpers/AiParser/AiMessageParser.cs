/*
 * Splits a chat message into ordered segments: plain text outside triple-backtick fences, and
 * fenced blocks whose first-line tag picks a JSON type to deserialize. ParseAsync loops over the
 * string, taking from ParseNext one segment plus the index where the next one begins.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using WelveLia.Application.DTOs.Gpt.Map;

namespace WelveLia.Helpers.AiParser;

public sealed class AiMessageParser : IAiMessageParser
{
    private const string Tick = "```";

    private static readonly JsonSerializerOptions JsonOpts =
        new() { PropertyNameCaseInsensitive = true };
    
    public async IAsyncEnumerable<IMessageSegment> ParseAsync(
        string message, 
        [EnumeratorCancellation] CancellationToken token = default)
    {
        // Returns control to the caller before parsing starts; an empty message yields nothing.
        await Task.Yield();
        int idx = 0;
        while (idx < message.Length)
        {
            token.ThrowIfCancellationRequested();

            var (segment, next) = ParseNext(message, idx);
            yield return segment;
            // Every ParseNext result lies past startIdx, so the loop ends.
            idx = next;
        }
    }

    private static (IMessageSegment Segment, int NextIndex) ParseNext(string msg, int startIdx)
    {
        var span = msg.AsSpan(startIdx);

        int foundIndex = span.IndexOf(Tick.AsSpan(), StringComparison.Ordinal);
        if (foundIndex < 0)
            return (new TextSegment(span.ToString()), msg.Length);

        if (foundIndex > 0)
        {
            string text = span[..foundIndex].ToString();
            return (new TextSegment(text), startIdx + foundIndex);
        }

        // Fence header
        int headerStart = startIdx + 3;
        int lineEnd = msg.AsSpan(headerStart).IndexOfAny('\r', '\n');
        // For "ab```map\n{}```" starting at 2, headerStart is 5 and lineEnd is 3 (relative to
        // headerStart), so header is "map"; the skip loop then reaches 9, closeIdx is 2, json is
        // "{}" and next is 9+2+3=14.
        ReadOnlySpan<char> header = (lineEnd >= 0
            ? msg.AsSpan(headerStart, lineEnd)
            : msg.AsSpan(headerStart)).Trim();

        // With no line break the header runs to the end, so headerStart becomes msg.Length and the
        // search below finds no closing fence.
        headerStart += lineEnd >= 0 ? lineEnd : msg.Length - headerStart;

        while (headerStart < msg.Length && (msg[headerStart] == '\r' || msg[headerStart] == '\n'))
            headerStart++;

        // Find closing ```
        int closeIdx = msg.AsSpan(headerStart).IndexOf(Tick.AsSpan(), StringComparison.Ordinal);
        if (closeIdx < 0)
        {
            string raw = msg.AsSpan(headerStart).ToString();
            return (new InvalidSegment("Отсутствует закрывающий ```", raw), msg.Length);
        }

        string json = msg.AsSpan(headerStart, closeIdx).ToString();
        int next = headerStart + closeIdx + 3;

        // A known tag whose JSON fails to deserialize gets the same InvalidSegment as an unknown
        // tag.
        switch (header)
        {
            case var h when h.SequenceEqual("tree".AsSpan()):
                if (TryDeserialize<AiTreeDto>(json, out var tree))
                    return (new TreeSegment(tree), next);
                break;

            case var h when h.SequenceEqual("map".AsSpan()):
                if (TryDeserialize<AiMapDto>(json, out var map))
                    return (new MapSegment(map), next);
                break;
        }

        return (new InvalidSegment($"Неизвестный блок «{header}»", json), next);
    }

    private static bool TryDeserialize<T>(string json, out T result) where T : class
    {
        try
        {
            result = JsonSerializer.Deserialize<T>(json, JsonOpts)!;
            return result is not null;
        }
        catch
        {
            result = null!;
            return false;
        }
    }
}
