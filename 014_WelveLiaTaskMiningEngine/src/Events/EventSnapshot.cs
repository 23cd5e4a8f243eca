/*
 * Converts between a JSON Lines stream and RawEvent records. ReadAsync lazily yields one event per
 * non-empty line through Parse. WriteAsync emits each event as a single line with fixed,
 * alphabetically ordered keys, escaping text through AppendText. Both use TimeFormat and BOM-less
 * UTF-8, so output from WriteAsync reads back through ReadAsync, apart from sub-microsecond ticks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.TaskMining.Engine.Events;

public static class EventSnapshot
{
    /// <summary>
    /// Six fractional digits and no zone: 12:30:45.1234567 is written as 12:30:45.123456, which
    /// drops the last tick digit.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss.ffffff";
    private static readonly UTF8Encoding Utf8WithoutBom = new(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// Relaxed escaping still escapes quotes, backslashes and control characters, but it leaves
    /// non-ASCII and HTML-sensitive characters unescaped.
    /// </summary>
    private static readonly JavaScriptEncoder Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;

    public static async IAsyncEnumerable<RawEvent> ReadAsync(
        Stream jsonLines,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The caller keeps ownership of the stream. A byte order mark, if present, overrides the
        // UTF-8 default.
        using var reader = new StreamReader(jsonLines, Utf8WithoutBom, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // Only zero-length lines are skipped. Every other line goes to Parse, so a line that
            // fails to parse ends the enumeration with an exception.
            if (line.Length > 0) yield return Parse(line);
        }
    }

    public static async Task WriteAsync(
        Stream jsonLines,
        IAsyncEnumerable<RawEvent> events,
        CancellationToken cancellationToken)
    {
        var line = new StringBuilder();
        await foreach (var @event in events.WithCancellation(cancellationToken))
        {
            line.Clear();
            line.Append('{');
            AppendText(line, "ControlContent", @event.ControlContent).Append(", ");
            AppendText(line, "ControlType", @event.ControlType).Append(", ");
            AppendText(line, "EventTime", @event.EventTime.ToString(TimeFormat, CultureInfo.InvariantCulture)).Append(", ");
            AppendText(line, "EventType", @event.EventType).Append(", ");
            AppendText(line, "ProcessName", @event.ProcessName).Append(", ");
            // The trace id is written as a bare JSON number under UserTaskRecordId, the key that
            // Parse reads it back from.
            line.Append("\"UserTaskRecordId\": ").Append(@event.TraceId.ToString(CultureInfo.InvariantCulture)).Append(", ");
            AppendText(line, "WindowTitle", @event.WindowTitle).Append(", ");
            AppendText(line, "XPath", @event.XPath);
            line.Append("}\n");
            await jsonLines.WriteAsync(Utf8WithoutBom.GetBytes(line.ToString()), cancellationToken);
        }
        await jsonLines.FlushAsync(cancellationToken);
    }

    private static StringBuilder AppendText(StringBuilder line, string name, string value)
    {
        return line.Append('"').Append(name).Append("\": \"")
            .Append(JsonEncodedText.Encode(value, Encoder).ToString())
            .Append('"');
    }

    private static RawEvent Parse(string line)
    {
        using var json = JsonDocument.Parse(line);
        var root = json.RootElement;
        // AssumeUniversal with AdjustToUniversal treats the zone-less text as UTC and yields a
        // DateTime of kind Utc. Text that does not match TimeFormat throws FormatException.
        var eventTime = DateTime.ParseExact(
            RequiredText(root, "EventTime"),
            TimeFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        // A missing key throws, and GetInt64 throws if the value is not an integral number that
        // fits in a long.
        var traceIdElement = root.GetProperty("UserTaskRecordId");
        return new RawEvent(
            traceIdElement.GetInt64(),
            eventTime,
            OptionalText(root, "EventType"),
            OptionalText(root, "ProcessName"),
            OptionalText(root, "WindowTitle"),
            OptionalText(root, "ControlType"),
            OptionalText(root, "ControlContent"),
            OptionalText(root, "XPath"));
    }

    private static string RequiredText(JsonElement root, string name)
    {
        return root.GetProperty(name).GetString()
            ?? throw new FormatException($"Event snapshot field '{name}' must not be null.");
    }

    private static string OptionalText(JsonElement root, string name)
    {
        // Both an absent key and a JSON null become an empty string, so text fields produced by
        // Parse are never null.
        return root.TryGetProperty(name, out var value) ? value.GetString() ?? string.Empty : string.Empty;
    }
}
