/*
 * Turns a raw tool result into rendered blocks plus a text summary for the language model. Parse
 * returns the raw text with no blocks when the input is blank, does not look like a JSON array of
 * typed objects, or fails to deserialize. Otherwise BuildSummary composes insight lines, chart
 * data points, the names of other block kinds, per-block guidance and a closing instruction. The
 * blocks are then returned with ModelGuidance cleared.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using WelveLia.Application.DTOs.Intelligence;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// Разбирает результат tool: блоки уже сформированы сервисами-источниками,
/// интерцептор только парсит их, собирает сводку для модели и убирает служебные подсказки из блоков.
/// </summary>
/// <remarks>
/// Сам <see cref="ToolResultParse"/> остаётся вложенным.
/// </remarks>
public sealed class ToolResultInterceptor
{
    /// <summary>
    /// This severity is compared case-insensitively, and its presence on any insight switches the
    /// closing instruction to the stricter wording.
    /// </summary>
    private const string ProblemSeverity = "anomaly";

    public ToolResultParse Parse(string toolName, string? rawResult)
    {
        if (string.IsNullOrWhiteSpace(rawResult))
        {
            return new ToolResultParse(Array.Empty<AiBlock>(), rawResult ?? string.Empty);
        }

        // This cheap prefix check keeps plain-text tool results from reaching the deserializer.
        if (!IsBlockJson(rawResult))
        {
            return new ToolResultParse(Array.Empty<AiBlock>(), rawResult);
        }

        IReadOnlyList<AiBlock> blocks;
        try
        {
            // If deserialization yields null, an empty list is used, which leads to the "empty
            // set" summary.
            blocks = JsonSerializer.Deserialize<List<AiBlock>>(rawResult, BlockJsonOptions) ?? [];
        }
        catch (JsonException)
        {
            return new ToolResultParse(Array.Empty<AiBlock>(), rawResult);
        }

        // The summary has to be built before the guidance is cleared, because BuildSummary copies
        // each block's ModelGuidance into it.
        var summary = BuildSummary(toolName, blocks);
        var washed = new List<AiBlock>();
        // The record `with` expression makes new block instances, so only the returned copies lose
        // their guidance.
        washed.AddRange(blocks.Select(block => block with { ModelGuidance = null }));
        return new ToolResultParse(washed.AsReadOnly(), summary);
    }

    private static bool IsBlockJson(string text)
    {
        // The text must start with '[', then '{', then "type" in quotes, with whitespace allowed
        // between them, so "type" must be the first property. The shortest form `[{"type":"x"}]`
        // is exactly 14 characters and leaves 13 after the bracket, which passes both length
        // checks.
        var span = text.AsSpan().TrimStart();
        if (span.Length < 14 || span[0] != '[')
            return false;

        var rest = span.Slice(1).TrimStart();
        if (rest.Length < 12 || rest[0] != '{')
            return false;

        var inner = rest.Slice(1).TrimStart();
        return inner.StartsWith("\"type\"".AsSpan(), StringComparison.Ordinal);
    }

    private static string BuildSummary(string toolName, IReadOnlyList<AiBlock> blocks)
    {
        if (blocks.Count == 0)
        {
            // With no blocks, the model is told to give a short comment that there is no data.
            return $"Tool {toolName} вернул пустой набор блоков. Дай пользователю короткий вежливый комментарий о том, что данных нет.";
        }

        var parts = new List<string>();

        var insights = blocks.OfType<InsightBlock>().ToList();
        if (insights.Count > 0)
        {
            var insightLines = insights.Select(insight =>
                $"- [{insight.Severity}] {insight.Title}: {Truncate(insight.Description, 320)}");
            parts.Add("Результаты операции (insight-блоки, уже показаны пользователю в UI):\n" + string.Join("\n", insightLines));
        }

        foreach (var chart in blocks.OfType<ChartBlock>().ToList())
        {
            // Rows missing either the X or the Y field produce null and are filtered out, so a
            // chart whose rows all lack the fields lists no points.
            var points = chart.Data.Select(row => FormatChartPoint(row, chart.XField, chart.YField)).Where(point => point is not null);
            parts.Add($"График «{chart.Title}» (уже отрисован пользователю, НЕ дублируй таблицей) — данные:\n" + string.Join("\n", points));
        }

        // Other blocks are named only by their runtime type name, once per type, to tell the model
        // not to repeat them as tables.
        var otherKinds = blocks
            .Where(block => block is not InsightBlock and not ChartBlock)
            .Select(block => block.GetType().Name)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (otherKinds.Length > 0)
        {
            parts.Add($"Также отрендерены блоки: {string.Join(", ", otherKinds)}. НЕ дублируй их markdown-таблицами.");
        }

        // Blank or null guidance is skipped; the null-forgiving operator only silences the
        // nullable warning after that filter.
        parts.AddRange(blocks.Select(block => block.ModelGuidance).Where(guidance => !string.IsNullOrWhiteSpace(guidance))!);

        var hasAnomaly = insights.Any(insight => string.Equals(insight.Severity, ProblemSeverity, StringComparison.OrdinalIgnoreCase));
        parts.Add(hasAnomaly
            ? "ВАЖНО: среди результатов есть severity=anomaly (проблема, отказ или значимая находка). НЕ утверждай, что запрошенное изменение выполнено/загружено успешно, если в результатах выше нет явного подтверждения успеха. Передай пользователю суть из текста выше и, если уместно, что делать дальше."
            : "Кратко (1-2 предложения) поясни результат пользователю своими словами, опираясь строго на текст выше — не приписывай результатов, которых в нём нет.");
        return string.Join("\n", parts);
    }

    private static string? FormatChartPoint(IReadOnlyDictionary<string, JsonElement> row, string xField, string yField)
    {
        if (!row.TryGetValue(xField, out var x) || !row.TryGetValue(yField, out var y))
            return null;

        var xText = x.ValueKind == JsonValueKind.String ? x.GetString() : x.ToString();
        // Numbers use invariant culture with at most one decimal: 12.345 becomes "12.3" and 7.0
        // becomes "7". Other kinds use their JSON text.
        var yText = y.ValueKind == JsonValueKind.Number ? y.GetDouble().ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : y.ToString();
        return $"- {xText}: {yText}";
    }

    private static string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        return text.Length <= maxLength ? text : string.Concat(text.AsSpan(0, maxLength), "…");
    }

    /// <summary>
    /// Only the camelCase naming policy matters when reading; the ignore condition and the encoder
    /// apply only when writing.
    /// </summary>
    private static readonly JsonSerializerOptions BlockJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public sealed record ToolResultParse(IReadOnlyList<AiBlock> Blocks, string SummaryForLlm);
}
