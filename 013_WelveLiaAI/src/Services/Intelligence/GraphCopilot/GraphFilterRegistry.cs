/*
 * Defines the graph settings an AI copilot may change and checks a model-proposed intent against
 * that schema. Validate passes each field to a per-kind checker, which returns a normalized value
 * or null and appends a readable reason to one shared dropped list. The surviving values and that
 * list form the GraphIntentValidation. GetFieldsDescription renders the same Fields table, plus
 * the run-specific object types, columns and data span from GraphFieldContext, into prompt text.
 * Fields is initialized before FieldsByName because C# runs static initializers in textual order.
 */
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Models.Ocel;

namespace WelveLia.AI.Services.Intelligence.GraphCopilot;

/// <summary>
/// One controllable setting. Min and Max are read only for Percent fields and AllowedValues only
/// for Enum fields; Label is the human text shown in the prompt.
/// </summary>
public sealed record GraphFieldDescriptor(
    string Field,
    GraphFieldKind Kind,
    string Label,
    double? Min = null,
    double? Max = null,
    IReadOnlyList<string>? AllowedValues = null);

/// <summary>
/// Per-run facts the checks depend on. With the default empty lists, perspective accepts only the
/// standard synonyms and every attribute filter is dropped.
/// </summary>
public sealed record GraphFieldContext
{
    public IReadOnlyList<string> AvailableObjectTypes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AvailableAttributeColumns { get; init; } = Array.Empty<string>();
    /// <summary>
    /// The data span is used only by the prompt text, and only when both ends are set; validation
    /// never reads it.
    /// </summary>
    public string? DataSpanStart { get; init; }
    public string? DataSpanEnd { get; init; }
}

public static class GraphFilterRegistry
{
    public const string StandardPerspective = "standard";

    /// <summary>
    /// Matching ignores case, so "Default" counts. The empty entry makes a blank or whitespace-only
    /// perspective, which trims to "", mean the standard lens.
    /// </summary>
    private static readonly HashSet<string> StandardSynonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        StandardPerspective,
        "стандарт",
        "стандартная",
        "default",
        ""
    };

    /// <summary>
    /// The entries' order is the order of the prompt lines. Names must be unique, because
    /// ToDictionary below throws on a duplicate during type initialization.
    /// </summary>
    public static IReadOnlyList<GraphFieldDescriptor> Fields { get; } = new[]
    {
        new GraphFieldDescriptor("colorBy", GraphFieldKind.Enum, "Раскраска",
            AllowedValues: new[] { "none", "frequency", "duration", "rework", "bottleneck", "conformance", "sla", "diff" }),
        new GraphFieldDescriptor("durationStat", GraphFieldKind.Enum, "Статистика длительности", AllowedValues: new[] { "median", "p95" }),
        new GraphFieldDescriptor("slaStat", GraphFieldKind.Enum, "Статистика SLA", AllowedValues: new[] { "avg", "p95" }),
        new GraphFieldDescriptor("edgeTimeStat", GraphFieldKind.Enum, "Время на переходах", AllowedValues: new[] { "none", "mean", "median" }),
        new GraphFieldDescriptor("layout", GraphFieldKind.Enum, "Раскладка", AllowedValues: new[] { "dagre-tb", "dagre-lr" }),
        new GraphFieldDescriptor("nodeCoverage", GraphFieldKind.Percent, "Покрытие событий", Min: 0, Max: 100),
        new GraphFieldDescriptor("edgeCoverage", GraphFieldKind.Percent, "Покрытие переходов", Min: 0, Max: 100),
        new GraphFieldDescriptor("showHotOnly", GraphFieldKind.Bool, "Только горячий путь"),
        new GraphFieldDescriptor("showLabels", GraphFieldKind.Bool, "Подписи рёбер"),
        new GraphFieldDescriptor("perspective", GraphFieldKind.ObjectType, "OCPM-линза"),
        new GraphFieldDescriptor("timeWindow", GraphFieldKind.TimeWindow, "Окно времени"),
        new GraphFieldDescriptor("periodScope", GraphFieldKind.Enum, "Режим охвата периода",
            AllowedValues: new[] { "contained", "intersecting", "started", "completed", "eventwindow" }),
    };

    /// <summary>
    /// Lookup is exact and case-sensitive. Field throws KeyNotFoundException for an unknown name,
    /// so callers must pass names that appear in Fields.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, GraphFieldDescriptor> FieldsByName =
        Fields.ToDictionary(field => field.Field, StringComparer.Ordinal);

    private static GraphFieldDescriptor Field(string name) => FieldsByName[name];

    /// <summary>
    /// Each check is independent. A rejected value becomes null, the same as "not requested",
    /// instead of failing the whole intent. ShowHotOnly and ShowLabels pass through unchecked.
    /// </summary>
    public static GraphIntentValidation Validate(GraphIntentDto dto, GraphFieldContext context)
    {
        // Dropped reasons accumulate in the same order as the checks below.
        var dropped = new List<string>();

        var colorBy = ValidateEnum("colorBy", dto.ColorBy, dropped);
        var durationStat = ValidateEnum("durationStat", dto.DurationStat, dropped);
        var slaStat = ValidateEnum("slaStat", dto.SlaStat, dropped);
        var edgeTimeStat = ValidateEnum("edgeTimeStat", dto.EdgeTimeStat, dropped);
        var layout = ValidateEnum("layout", dto.Layout, dropped);
        var nodeCoverage = ValidatePercent("nodeCoverage", dto.NodeCoverage, dropped);
        var edgeCoverage = ValidatePercent("edgeCoverage", dto.EdgeCoverage, dropped);
        var perspective = ValidatePerspective(dto.Perspective, context, dropped);
        var timeWindow = ValidateTimeWindow(dto.TimeFrom, dto.TimeTo, dropped);
        var periodScope = ValidateEnum("periodScope", dto.PeriodScope, dropped);

        var attributeFilters = ValidateAttributeFilters(dto.AttributeFilters, dto.AttributeCombinator, context, dropped);

        var intent = new GraphIntent
        {
            ColorBy = colorBy,
            DurationStat = durationStat,
            SlaStat = slaStat,
            EdgeTimeStat = edgeTimeStat,
            Layout = layout,
            NodeCoverage = nodeCoverage,
            EdgeCoverage = edgeCoverage,
            ShowHotOnly = dto.ShowHotOnly,
            ShowLabels = dto.ShowLabels,
            Perspective = perspective,
            TimeWindow = timeWindow,
            PeriodScope = periodScope,
            AttributeFilters = attributeFilters,
            Narration = dto.Narration ?? "",
            Rationale = dto.Rationale ?? "",
        };

        return new GraphIntentValidation(intent, dropped);
    }

    /// <summary>
    /// Keeps only predicates the slicer can act on: the column must actually exist in the log
    /// (checked case-insensitively, canonical capitalization taken from the context) and the
    /// operator / arity must make sense. Everything else is dropped with a reason, so a
    /// half-hallucinated filter can never be silently applied.
    /// </summary>
    private static GraphAttributeFilterIntent? ValidateAttributeFilters(
        List<GraphAttributeFilterDto>? raw, string? combinator, GraphFieldContext context, List<string> dropped)
    {
        // An absent or empty list means "no filter change" and records no reason.
        if (raw is null || raw.Count == 0)
        {
            return null;
        }

        var columns = context.AvailableAttributeColumns;
        var kept = new List<GraphAttributeFilterPredicate>();

        foreach (var filter in raw)
        {
            if (string.IsNullOrWhiteSpace(filter.Key))
            {
                dropped.Add("attributeFilter без столбца");
                continue;
            }

            // The trimmed key is compared case-insensitively, and the column's own spelling is
            // kept: " region " becomes "Region". If columns differ only by case, the first one
            // wins.
            var canonicalKey = columns.FirstOrDefault(candidate =>
                string.Equals(candidate, filter.Key.Trim(), StringComparison.OrdinalIgnoreCase));
            if (canonicalKey is null)
            {
                // The reason quotes the raw key and lists every real column, so the model can
                // correct itself.
                dropped.Add($"attributeFilter.key=\"{filter.Key}\" (нет столбца: {string.Join("|", columns)})");
                continue;
            }

            if (!AttributeFilterTokens.TryParseOp(filter.Op, out var op))
            {
                dropped.Add($"attributeFilter.op=\"{filter.Op}\" (не из {string.Join("|", AttributeFilterTokens.AllOpTokens)})");
                continue;
            }

            // Null entries are removed and the rest are trimmed. Empty strings survive and count
            // toward arity.
            var values = (filter.Values ?? new List<string>())
                .Where(value => value is not null)
                .Select(value => value.Trim())
                .ToList();
            var scope = AttributeFilterTokens.ParseScope(filter.Scope);
            // The EventAttributeFilter exists only to run the operator/arity check. The kept
            // predicate stores the tokens from OpToken and ScopeToken, not the raw strings.
            var predicate = new EventAttributeFilter(canonicalKey, op, values, scope);
            if (!predicate.IsValid())
            {
                dropped.Add($"attributeFilter [{canonicalKey} {AttributeFilterTokens.OpToken(op)}] (недостаточно значений)");
                continue;
            }

            kept.Add(new GraphAttributeFilterPredicate(
                canonicalKey,
                AttributeFilterTokens.OpToken(op),
                values,
                AttributeFilterTokens.ScopeToken(scope)));
        }

        // If every predicate was dropped, the result matches the no-filters case.
        if (kept.Count == 0)
        {
            return null;
        }

        // The combinator is read only when at least one predicate survives. Nothing is added to
        // dropped on its account.
        return new GraphAttributeFilterIntent(
            kept,
            AttributeFilterTokens.CombinatorToken(
                AttributeFilterTokens.ParseCombinator(combinator)));
    }

    /// <summary>
    /// Input is trimmed and lowercased before the lookup, so " P95" becomes "p95" and "eventWindow"
    /// matches "eventwindow". Blank input means unchanged and records no reason.
    /// </summary>
    private static string? ValidateEnum(string field, string? raw, List<string> dropped)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var normalized = raw.Trim().ToLowerInvariant();
        // Matching works only because every AllowedValues entry is already lowercase.
        var allowed = Field(field).AllowedValues ?? Array.Empty<string>();
        if (allowed.Contains(normalized))
        {
            return normalized;
        }

        dropped.Add($"{field}=\"{raw}\" (не из {string.Join("|", allowed)})");
        return null;
    }

    /// <summary>
    /// Bounds are inclusive and fall back to 0..100. For example, 150 is dropped as
    /// "nodeCoverage=150 (вне 0..100)".
    /// </summary>
    private static double? ValidatePercent(string field, double? raw, List<string> dropped)
    {
        if (raw is null)
        {
            return null;
        }

        var descriptor = Field(field);
        var min = descriptor.Min ?? 0;
        var max = descriptor.Max ?? 100;
        // The negated conjunction also rejects NaN, because every comparison with NaN is false.
        if (!(raw.Value >= min && raw.Value <= max))
        {
            dropped.Add($"{field}={raw.Value} (вне {min}..{max})");
            return null;
        }

        return raw.Value;
    }

    /// <summary>
    /// Null means unchanged. A matched object type comes back in the context's own capitalization.
    /// </summary>
    private static string? ValidatePerspective(string? raw, GraphFieldContext context, List<string> dropped)
    {
        if (raw is null)
        {
            return null;
        }

        var trimmed = raw.Trim();
        if (StandardSynonyms.Contains(trimmed))
        {
            return StandardPerspective;
        }

        var match = context.AvailableObjectTypes.FirstOrDefault(objectType =>
            string.Equals(objectType, trimmed, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            return match;
        }

        dropped.Add($"perspective=\"{raw}\" (нет такой линзы: {string.Join("|", context.AvailableObjectTypes)})");
        return null;
    }

    private static GraphTimeWindow? ValidateTimeWindow(string? from, string? to, List<string> dropped)
    {
        // Only when both ends are blank is the window treated as unchanged. Supplying just one end
        // is rejected below, because TryParseUtc returns null for the blank one.
        if (string.IsNullOrWhiteSpace(from) && string.IsNullOrWhiteSpace(to))
        {
            return null;
        }

        var fromUtc = TryParseUtc(from);
        var toUtc = TryParseUtc(to);
        if (fromUtc is null || toUtc is null)
        {
            dropped.Add($"timeWindow=[{from}..{to}] (нужны обе валидные ISO-даты)");
            return null;
        }

        // Equal ends are rejected as well, so a kept window always has positive length.
        if (fromUtc >= toUtc)
        {
            dropped.Add($"timeWindow=[{from}..{to}] (начало не раньше конца)");
            return null;
        }

        // Both ends are re-serialized in round-trip "o" format. Since parsing yields UTC, each
        // string ends in "Z"; a date-only input becomes midnight UTC.
        return new GraphTimeWindow(
            fromUtc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            toUtc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
    }

    private static DateTime? TryParseUtc(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal converts
        // text with an offset: 12:00+03:00 becomes 09:00 UTC.
        return DateTime.TryParse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// The instructions block a turn prompt tells the model which fields exist, what each
    /// means, and what kind of values it accepts. Kept here (next to the descriptors) so the
    /// prompt and the validator can never disagree about the schema.
    /// </summary>
    public static string GetFieldsDescription(GraphFieldContext context)
    {
        // The output is built from the same Fields table the validator reads.
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("Управляемые поля графа (заполняй ТОЛЬКО те, что нужно изменить, остальные оставляй null):");
        foreach (var field in Fields)
        {
            switch (field.Kind)
            {
                case GraphFieldKind.Enum:
                    builder.AppendLine($"  - {field.Field} ({field.Label}): одно из {string.Join("|", field.AllowedValues ?? Array.Empty<string>())}");
                    break;
                case GraphFieldKind.Percent:
                    // Min and Max print through default formatting, giving "0..100" for the
                    // coverage fields.
                    builder.AppendLine($"  - {field.Field} ({field.Label}): число {field.Min}..{field.Max}");
                    break;
                case GraphFieldKind.Bool:
                    builder.AppendLine($"  - {field.Field} ({field.Label}): true|false");
                    break;
                case GraphFieldKind.ObjectType:
                    // Only the canonical "standard" is advertised; the other synonyms are accepted
                    // by the validator but never shown.
                    var perspectives = context.AvailableObjectTypes.Count > 0
                        ? $"\"{StandardPerspective}\" или одно из " + string.Join("|", context.AvailableObjectTypes)
                        : $"\"{StandardPerspective}\" (других линз в этом прогоне нет)";
                    builder.AppendLine($"  - perspective ({field.Label}): {perspectives}");
                    break;
                case GraphFieldKind.TimeWindow:
                    var span = context.DataSpanStart is not null && context.DataSpanEnd is not null
                        ? $" Доступный диапазон данных: {context.DataSpanStart}..{context.DataSpanEnd}."
                        : "";
                    // The prompt asks for both ends because ValidateTimeWindow drops a window with
                    // only one.
                    builder.AppendLine($"  - timeFrom/timeTo ({field.Label}): ISO 8601, задавай ОБА конца окна.{span}");
                    break;
            }
        }
        // This explanation is always appended after the loop, in addition to the periodScope enum
        // line emitted from its descriptor.
        builder.AppendLine("  periodScope — КАК окно времени отбирает кейсы: \"contained\" (кейс целиком в окне — начался И завершился внутри; дефолт, корректно для формы процесса) | \"intersecting\" (любой кейс, активный в окне, трассой целиком) | \"started\" (стартовал в окне) | \"completed\" (завершился в окне) | \"eventwindow\" (события в окне, трасса обрезается — для объёма/KPI). Меняй вместе с окном; без окна не действует.");
        // The filter instructions appear only when columns exist, since with none the validator
        // would drop every filter.
        if (context.AvailableAttributeColumns.Count > 0)
        {
            builder.AppendLine(
                "  - attributeFilters (Фильтр по доп.столбцам журнала): список объектов "
                + "{key, op, values, scope}. key — один из столбцов: "
                + string.Join("|", context.AvailableAttributeColumns) + ". "
                + "op — один из " + string.Join("|", AttributeFilterTokens.AllOpTokens) + ". "
                + "values — значения (для empty/notEmpty не нужны; для between — два числа; для in/nin — несколько). "
                + "scope: \"case\" (отобрать кейсы ЦЕЛИКОМ, где есть подходящее событие — ПРЕДПОЧТИТЕЛЬНО, граф честный) "
                + "| \"event\" (вырезать отдельные события). attributeCombinator: \"and\"|\"or\". "
                + "Заполняй ТОЛЬКО если просят отфильтровать по содержимому столбца (исполнитель/регион/сумма и т.п.); "
                + "заданный список ЗАМЕНЯЕТ текущий фильтр.");
        }
        return builder.ToString();
    }
}
