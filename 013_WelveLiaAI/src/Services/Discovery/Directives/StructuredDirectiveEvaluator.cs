/*
 * Evaluates a directive deterministically against the process data in an EvaluationContext. The
 * directive's ConditionsJson is deserialized into conditions, and each one is routed by the
 * category prefix of its Field ("step", "drift", "anomaly", "variant") to a category evaluator.
 * The evaluators turn the selected attribute into a string and pass it to Compare, which does
 * either case-insensitive string matching or numeric comparison, with ISO 8601 "PT" durations
 * converted to seconds. The directive triggers only when every condition matches, and the reason
 * text collects the per-condition explanations.
 */
using System.Globalization;
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Services.Discovery.Directives;

/// <summary>
/// Tier 1: детерминистическая оценка directive по structured conditions.
/// Все условия в directive комбинируются через AND (все должны быть true).
/// </summary>
public sealed class StructuredDirectiveEvaluator : IDirectiveEvaluator
{
    public DirectiveTier SupportedTier => DirectiveTier.Tier1_Structured;

    /// <summary>
    /// Conditions are ANDed with short-circuit: the first unmatched condition ends the loop and its
    /// reason becomes the result's reason.
    /// </summary>
    public Task<DirectiveEvalResult> EvaluateAsync(
        PigDirective directive,
        EvaluationContext context,
        CancellationToken cancellationToken)
    {
        var conditions = DirectiveConditionSerializer.Deserialize(directive.ConditionsJson);
        // An empty condition list never triggers, so a directive without conditions cannot fire by
        // default.
        if (conditions.Count == 0)
        {
            return Task.FromResult(new DirectiveEvalResult(
                false,
                "Directive не содержит условий — нет условий для проверки"));
        }

        var reasons = new List<string>();
        foreach (var condition in conditions)
        {
            var (matched, reason) = EvaluateCondition(condition, context);
            if (!matched)
            {
                return Task.FromResult(new DirectiveEvalResult(false, reason));
            }
            if (reason is not null)
            {
                reasons.Add(reason);
            }
        }

        // Matched reasons are joined with "; ", e.g. "drift.structural=0.4 >= 0.3; variant
        // variant.caseCount=120 > 100".
        return Task.FromResult(new DirectiveEvalResult(
            true,
            string.Join("; ", reasons)));
    }

    /// <summary>
    /// Разбирает поле вида "category.attribute" (например "step.avgDuration")
    /// и вычисляет условие по доступным данным из EvaluationContext.
    /// </summary>
    private static (bool IsSatisfied, string? Reason) EvaluateCondition(
        DirectiveCondition condition,
        EvaluationContext context)
    {
        // The part before the first dot picks the evaluator; an unknown category such as "case.id"
        // gives false with an "unknown field" reason.
        var parts = condition.Field.Split('.');
        var category = parts[0];

        return category switch
        {
            "step" => EvaluateStepCondition(condition, context),
            "drift" => EvaluateDriftCondition(condition, context),
            "anomaly" => EvaluateAnomalyCondition(condition, context),
            "variant" => EvaluateVariantCondition(condition, context),
            _ => (false, $"Неизвестное поле: {condition.Field}")
        };
    }

    /// <summary>
    /// Any-match semantics: the condition holds as soon as one step satisfies it, and the reason
    /// names that step.
    /// </summary>
    private static (bool, string?) EvaluateStepCondition(
        DirectiveCondition condition, EvaluationContext context)
    {
        if (context.Steps.Count == 0)
        {
            return (false, "Нет шагов процесса");
        }

        var attribute = condition.Field.Split('.')[1];
        foreach (var step in context.Steps)
        {
            // The attribute is checked per step, so an unsupported attribute returns false on the
            // first step without looking at the others.
            var actual = attribute switch
            {
                "name" => step.Name,
                "avgDuration" => FormatDuration(step.AvgDuration),
                _ => null
            };

            if (actual is null)
            {
                return (false, $"Неизвестное поле: {condition.Field}");
            }

            if (Compare(actual, condition.Operator, condition.Value, attribute))
            {
                return (true, $"step '{step.Name}' {condition.Field}={actual} {condition.Operator} {condition.Value}");
            }
        }

        return (false, $"Ни один шаг не соответствует условию {condition.Field} {condition.Operator} {condition.Value}");
    }

    private static (bool, string?) EvaluateDriftCondition(
        DirectiveCondition condition, EvaluationContext context)
    {
        if (context.DriftReport is null)
        {
            return (false, "Нет drift report");
        }

        var attribute = condition.Field.Split('.')[1];
        // The cast on the default arm makes the switch type double?, so null can signal an
        // unsupported attribute.
        var dValue = attribute switch
        {
            "structural" => context.DriftReport.StructuralDriftScore,
            "frequency" => context.DriftReport.FrequencyDriftScore,
            "performance" => context.DriftReport.PerformanceDriftScore,
            _ => (double?)null
        };

        if (dValue is null)
        {
            return (false, $"Неизвестное поле: {condition.Field}");
        }

        var actual = dValue.Value.ToString(CultureInfo.InvariantCulture);
        // A single value is compared here, so the reason is returned whether or not it matched;
        // e.g. structural 0.35 with ">= 0.3" gives true.
        var matched = Compare(actual, condition.Operator, condition.Value, "numeric");
        var reason = $"drift.{attribute}={actual} {condition.Operator} {condition.Value}";
        return (matched, reason);
    }

    private static (bool, string?) EvaluateAnomalyCondition(
        DirectiveCondition condition, EvaluationContext context)
    {
        if (context.Anomalies.Count == 0)
        {
            return (false, "Нет аномалий");
        }

        var attribute = condition.Field.Split('.')[1];
        // As with steps, the first anomaly whose attribute satisfies the condition makes it true.
        foreach (var anomaly in context.Anomalies)
        {
            var actual = attribute switch
            {
                "type" => anomaly.Type,
                "severity" => anomaly.Severity,
                "affectedEntity" => anomaly.AffectedEntity,
                _ => null
            };

            if (actual is null)
            {
                return (false, $"Неизвестное поле: {condition.Field}");
            }

            if (Compare(actual, condition.Operator, condition.Value, attribute))
            {
                return (true, $"anomaly '{anomaly.Type}' {condition.Field}={actual} {condition.Operator} {condition.Value}");
            }
        }

        return (false, $"Ни одна аномалия не соответствует {condition.Field} {condition.Operator} {condition.Value}");
    }

    private static (bool, string?) EvaluateVariantCondition(
        DirectiveCondition condition, EvaluationContext context)
    {
        if (context.Variants.Count == 0)
        {
            return (false, "Нет вариантов");
        }

        var attribute = condition.Field.Split('.')[1];
        foreach (var variant in context.Variants)
        {
            var actual = attribute switch
            {
                "caseCount" => variant.CaseCount.ToString(CultureInfo.InvariantCulture),
                "stepSequence" => variant.StepSequence,
                _ => null
            };

            if (actual is null)
            {
                return (false, $"Неизвестное поле: {condition.Field}");
            }

            // caseCount is compared with the "numeric" hint and stepSequence with "string"; for
            // "==" and "contains" the hint does not change the result.
            if (Compare(actual, condition.Operator, condition.Value,
                    attribute == "stepSequence" ? "string" : "numeric"))
            {
                return (true, $"variant {condition.Field}={actual} {condition.Operator} {condition.Value}");
            }
        }

        return (false, $"Ни один вариант не соответствует {condition.Field} {condition.Operator} {condition.Value}");
    }

    /// <summary>
    /// Сравнивает actual и expected по оператору. Для числовых полей парсит double.
    /// Для ISO 8601 длительностей (PT...) конвертирует в секунды для числового сравнения.
    /// </summary>
    private static bool Compare(
        string actual,
        string op,
        string expected,
        string fieldHint)
    {
        // Строковые сравнения
        if (op == "==")
        {
            // "==" and "contains" are ordinal and case-insensitive for all fields, numeric ones
            // included, so "==" on "120" and "120.0" is false.
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        }
        if (op == "contains")
        {
            return actual.Contains(expected, StringComparison.OrdinalIgnoreCase);
        }

        // Числовые сравнения
        var actualNum = ParseNumeric(actual, fieldHint);
        // Any other operator needs both sides to parse as numbers; if either fails, the comparison
        // is false rather than an error.
        var expectedNum = ParseNumeric(expected, fieldHint);

        if (actualNum is null || expectedNum is null)
        {
            return false;
        }

        // An operator outside ==, contains, >, >=, < and <= always evaluates to false.
        return op switch
        {
            ">" => actualNum.Value > expectedNum.Value,
            ">=" => actualNum.Value >= expectedNum.Value,
            "<" => actualNum.Value < expectedNum.Value,
            "<=" => actualNum.Value <= expectedNum.Value,
            _ => false
        };
    }

    /// <summary>
    /// Парсит значение для числового сравнения.
    /// Для ISO 8601 (PT...) возвращает общее количество секунд.
    /// </summary>
    private static double? ParseNumeric(string value, string fieldHint)
    {
        // ISO 8601 длительность -> секунды
        if (value.StartsWith("PT", StringComparison.OrdinalIgnoreCase))
        {
            // A duration that cannot be parsed yields null here, which makes the comparison false.
            var ts = ParseIsoDuration(value);
            return ts?.TotalSeconds;
        }

        // Plain numbers are parsed with the invariant culture, so "0.5" works but "0,5" does not.
        return double.TryParse(value, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    private static TimeSpan? ParseIsoDuration(string iso)
    {
        if (!iso.StartsWith("PT", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The "PT" prefix is dropped and each number is closed by its H, M or S designator: for
        // "PT1H30M" the body "1H30M" gives 1 hour at 'H', then 30 minutes at 'M', for a total of
        // 5400 seconds. A bare "PT" gives zero.
        var body = iso[2..];
        var result = TimeSpan.Zero;
        var numberStart = 0;
        for (var i = 0; i < body.Length; i++)
        {
            // Upper-casing lets designators match in either case, so "pt5m" is read like "PT5M".
            var ch = char.ToUpperInvariant(body[i]);
            if (ch is 'H' or 'M' or 'S')
            {
                // numberStart marks where the current number starts. An empty number, as in
                // "PTM", fails to parse and makes the whole value null.
                if (!double.TryParse(body[numberStart..i], CultureInfo.InvariantCulture, out var val))
                {
                    return null;
                }
                result += ch switch
                {
                    'H' => TimeSpan.FromHours(val),
                    'M' => TimeSpan.FromMinutes(val),
                    'S' => TimeSpan.FromSeconds(val),
                    _ => TimeSpan.Zero
                };
                // The next number starts right after the designator just consumed.
                numberStart = i + 1;
            }
        }

        return result;
    }

    /// <summary>
    /// Gives the total seconds as an invariant-culture string, the format that ParseNumeric reads
    /// back as a plain number.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        return duration.TotalSeconds.ToString(CultureInfo.InvariantCulture);
    }
}
