/*
 * Strips <|...|> control markers from streamed model output, including markers split across chunk
 * boundaries. SanitizeChunk carries an unfinished marker tail in _pendingPrefix into the next
 * call, and Flush settles that tail at the end of the stream, so each stream needs its own
 * instance. SanitizeOneShot cleans a whole text and keeps no state.
 */
namespace WelveLia.AI.Services.Intelligence.Utilities;

using System.Text.RegularExpressions;

/// <summary>
/// Очистка LLM-стрима от control-токенов вида &lt;|...|&gt;, которые
/// vLLM Harmony (gpt-oss) пропускает в контент.
/// </summary>
public sealed partial class LlmStreamSanitizer
{
    private const int MaxPendingTokenLength = 256;

    /// <summary>
    /// Matches '&lt;|' plus up to 64 characters with an optional closing '|' before '&gt;', or
    /// '&lt;' plus 1 to 64 characters ending in '|&gt;'.
    /// </summary>
    [GeneratedRegex(@"<\|[^|<>]{0,64}\|?>|<[^|<>]{1,64}\|>", RegexOptions.Compiled)]
    private static partial Regex ControlTokenRegex();

    private string _pendingPrefix = string.Empty;

    /// <summary>Чанк стрима без control-токенов; хвост маркера переносится в следующий вызов.</summary>
    public string SanitizeChunk(string chunk)
    {
        var text = _pendingPrefix + (chunk ?? string.Empty);
        _pendingPrefix = string.Empty;
        if (text.Length == 0)
            return string.Empty;

        var tokenStart = text.LastIndexOf("<|", StringComparison.Ordinal);
        if (tokenStart >= 0)
        {
            var completion = text.IndexOf('>', tokenStart);
            // Example: chunks "Hi <|st" then "art|>ok" yield "Hi " and then "ok". An unclosed tail
            // longer than 256 characters is not held back and passes through as-is.
            if (completion < 0 && text.Length - tokenStart <= MaxPendingTokenLength)
            {
                _pendingPrefix = text[tokenStart..];
                text = text[..tokenStart];
            }
        }

        // A lone trailing '<' is also held back, because the next chunk may begin with '|'.
        if (_pendingPrefix.Length == 0 && text.Length > 0 && text[^1] == '<')
        {
            _pendingPrefix = "<";
            text = text[..^1];
        }

        return ControlTokenRegex().Replace(text, string.Empty);
    }

    /// <summary>Конец потока: незакрытый обрывок маркера отбрасывается, остаток очищается.</summary>
    public string Flush()
    {
        var pending = _pendingPrefix;
        _pendingPrefix = string.Empty;
        if (pending.Length == 0)
            return string.Empty;

        if (pending == "<")
            return string.Empty;

        // An unclosed marker fragment left at end of stream is dropped rather than emitted.
        if (pending.StartsWith("<|", StringComparison.Ordinal) && !pending.Contains("|>", StringComparison.Ordinal))
            return string.Empty;

        return ControlTokenRegex().Replace(pending, string.Empty);
    }

    /// <summary>Разовая санация целого текста (complete-путь без стриминга).</summary>
    public static string SanitizeOneShot(string? text) =>
        string.IsNullOrEmpty(text) ? string.Empty : ControlTokenRegex().Replace(text, string.Empty);
}
