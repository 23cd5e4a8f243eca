/*
 * Decides whether a rule fires by checking every condition against a dictionary of named metric
 * values, with AND semantics. It also returns the conditions that did hold, together with the
 * values that met them.
 */
using WelveLia.AI.Models.Comparison;

namespace WelveLia.AI.Services.Comparison.Monitoring;

/// <summary>
/// ActualValue records the measured value that satisfied the threshold, so an alert can show both
/// numbers.
/// </summary>
public sealed record MatchedCondition(string Field, string Operator, double Threshold, double ActualValue);

public sealed record ConditionEvaluationResult(
    bool Triggered,
    IReadOnlyList<MatchedCondition> Matched);

public static class ComparisonConditionEvaluator
{
    /// <summary>
    /// Все условия ДОЛЖНЫ выполниться — иначе <c>Triggered = false</c>.
    /// Если хоть одно поле отсутствует — trigger невозможно подтвердить.
    /// </summary>
    public static ConditionEvaluationResult Evaluate(
        IReadOnlyDictionary<string, double> values,
        IReadOnlyList<ComparisonRuleCondition> conditions)
    {
        // An empty condition list never triggers.
        if (conditions.Count == 0)
            return new ConditionEvaluationResult(false, Array.Empty<MatchedCondition>());

        var matched = new List<MatchedCondition>();
        var allSatisfied = true;

        foreach (var condition in conditions)
        {
            // A field absent from values counts as unsatisfied and is left out of Matched. The
            // loop keeps going, so Matched lists every passing condition even when Triggered is
            // false.
            if (!values.TryGetValue(condition.Field, out var actualValue))
            {
                allSatisfied = false;
                continue;
            }

            if (Compare(actualValue, condition.Operator, condition.Value))
            {
                matched.Add(new MatchedCondition(condition.Field, condition.Operator, condition.Value, actualValue));
            }
            else
            {
                allSatisfied = false;
            }
        }

        return new ConditionEvaluationResult(allSatisfied, matched);
    }

    /// <summary>
    /// An unknown operator is false. "==" uses a 1e-9 tolerance, so an actual value of 0.1+0.2
    /// equals a threshold of 0.3.
    /// </summary>
    private static bool Compare(double actual, string op, double threshold) => op switch
    {
        ">" => actual > threshold,
        "<" => actual < threshold,
        ">=" => actual >= threshold,
        "<=" => actual <= threshold,
        "==" => Math.Abs(actual - threshold) < 1e-9,
        _ => false,
    };
}
