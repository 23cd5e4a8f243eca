/*
 * Catalogues the metric fields that rule conditions may reference, grouped as Structural,
 * Conformance or Performance. Validation rejects unknown fields and operators. The group helpers
 * tell a caller which computations a rule's conditions need: a baseline snapshot, conformance
 * metrics or performance figures. Conditions with fields missing from the catalogue never make any
 * group helper return true.
 */
using WelveLia.AI.Models.Comparison;

namespace WelveLia.AI.Services.Comparison.Monitoring;

public sealed record ComparisonFieldDescriptor(string Field, string Group, string Description);

public sealed record ComparisonFieldValidationResult(bool IsValid, IReadOnlyList<string> Errors);

public static class ComparisonDiffFieldRegistry
{
    /// <summary>
    /// Group names are compared by string equality against each descriptor's Group.
    /// </summary>
    public const string GroupStructural = "Structural";
    public const string GroupConformance = "Conformance";
    public const string GroupPerformance = "Performance";

    /// <summary>
    /// This is the same operator set that ComparisonConditionEvaluator.Compare handles. A new
    /// operator must be added in both places, or it passes validation but always evaluates false.
    /// </summary>
    private static readonly HashSet<string> Operators = new() { "==", ">", "<", ">=", "<=" };

    /// <summary>
    /// Each key equals its descriptor's Field. The default string comparer is case-sensitive, so
    /// "AddedActivities" is unknown. RequiresBaseline is false for a rule whose conditions use only
    /// Performance fields.
    /// </summary>
    public static IReadOnlyDictionary<string, ComparisonFieldDescriptor> Fields { get; } =
        new Dictionary<string, ComparisonFieldDescriptor>
        {
            // Structural
            ["addedActivities"] = new("addedActivities", GroupStructural, "Число появившихся активностей"),
            ["removedActivities"] = new("removedActivities", GroupStructural, "Число исчезнувших активностей"),
            ["addedEdges"] = new("addedEdges", GroupStructural, "Число появившихся переходов"),
            ["removedEdges"] = new("removedEdges", GroupStructural, "Число исчезнувших переходов"),
            ["frequencyShifts"] = new("frequencyShifts", GroupStructural, "Число активностей со сдвигом частоты"),
            ["maxFrequencyShiftPercent"] = new("maxFrequencyShiftPercent", GroupStructural, "Макс. |Δ%| частоты активности"),
            ["changedActivities"] = new("changedActivities", GroupStructural, "Всего изменённых активностей"),

            // Conformance
            ["conformanceFitness"] = new("conformanceFitness", GroupConformance, "Fitness конформанса (0..1)"),
            ["conformancePrecision"] = new("conformancePrecision", GroupConformance, "Precision конформанса (0..1)"),
            ["deviationCount"] = new("deviationCount", GroupConformance, "Число отклонений от карты"),

            // Performance
            ["slowestActivityMinutes"] = new("slowestActivityMinutes", GroupPerformance, "Самая долгая активность — среднее время шага (мин)"),
            ["avgActivityMinutes"] = new("avgActivityMinutes", GroupPerformance, "Среднее время шага по всем активностям (мин)"),
        };

    /// <summary>
    /// Использует ли хоть одно условие поле группы <see cref="GroupConformance"/>.
    /// </summary>
    public static bool UsesConformanceFields(IReadOnlyList<ComparisonRuleCondition> conditions) =>
        conditions.Any(condition =>
            Fields.TryGetValue(condition.Field, out var descriptor)
            && descriptor.Group == GroupConformance);

    /// <summary>
    /// Использует ли хоть одно условие поле группы <see cref="GroupPerformance"/>.
    /// </summary>
    public static bool UsesPerformanceFields(IReadOnlyList<ComparisonRuleCondition> conditions) =>
        conditions.Any(condition =>
            Fields.TryGetValue(condition.Field, out var descriptor)
            && descriptor.Group == GroupPerformance);

    /// <summary>
    /// Нужен ли эталонный снимок: да, если есть условие по полю структурной группы или группы конформанса.
    /// </summary>
    public static bool RequiresBaseline(IReadOnlyList<ComparisonRuleCondition> conditions) =>
        conditions.Any(condition =>
            Fields.TryGetValue(condition.Field, out var descriptor)
            && (descriptor.Group == GroupStructural || descriptor.Group == GroupConformance));

    /// <summary>
    /// An empty condition list is valid. Each condition can add up to two errors: one for an
    /// unknown field and one for an unknown operator.
    /// </summary>
    public static ComparisonFieldValidationResult Validate(IReadOnlyList<ComparisonRuleCondition> conditions)
    {
        var errors = new List<string>();

        foreach (var condition in conditions)
        {
            // Example: {Field "foo", Operator "!="} yields both "Неизвестное поле: foo" and
            // "Неподдерживаемый оператор: !=".
            if (!Fields.ContainsKey(condition.Field))
                errors.Add($"Неизвестное поле: {condition.Field}");

            if (!Operators.Contains(condition.Operator))
                errors.Add($"Неподдерживаемый оператор: {condition.Operator}");
        }

        // IsValid is true exactly when no error was collected, and all errors are returned rather
        // than just the first.
        return new ComparisonFieldValidationResult(errors.Count == 0, errors);
    }
}
