using System.Text;

namespace WelveLia.AI.Services.Discovery.Directives;

/// <summary>
/// Canonical registry of directive condition fields with their types.
/// Used by both the LLM compilation prompt and the deterministic evaluator.
/// </summary>
public static class DirectiveFieldRegistry
{
    /// <summary>
    /// Keys match case-sensitively. DataType must be "string", "numeric" or "duration", since
    /// validation and the prompt text only handle those three.
    /// </summary>
    public static IReadOnlyDictionary<string, FieldDescriptor> Fields { get; } = new Dictionary<string, FieldDescriptor>
    {
        // Step fields
        ["step.name"] = new("step.name", "string", "Имя шага процесса"),
        ["step.avgDuration"] = new("step.avgDuration", "duration", "Средняя длительность шага (ISO 8601: PT2H, PT30M)"),

        // Drift fields
        ["drift.structural"] = new("drift.structural", "numeric", "Структурный drift score (0.0–1.0)"),
        ["drift.frequency"] = new("drift.frequency", "numeric", "Частотный drift score (0.0–1.0)"),
        ["drift.performance"] = new("drift.performance", "numeric", "Performance drift score (0.0–1.0)"),

        // Anomaly fields
        ["anomaly.type"] = new("anomaly.type", "string", "Тип аномалии: RareVariant, Outlier, SlaViolation"),
        ["anomaly.severity"] = new("anomaly.severity", "string", "Severity: Low, Medium, High, Critical"),
        ["anomaly.affectedEntity"] = new("anomaly.affectedEntity", "string", "Затронутая сущность"),

        // Variant fields
        ["variant.caseCount"] = new("variant.caseCount", "numeric", "Количество кейсов варианта"),
        ["variant.stepSequence"] = new("variant.stepSequence", "string", "Последовательность шагов (A→B→C)"),
    };

    /// <summary>
    /// Validates that all fields in conditions exist in the registry and operator is compatible with field type.
    /// </summary>
    public static FieldValidationResult Validate(DirectiveCondition[] conditions)
    {
        var errors = new List<string>();

        foreach (var cond in conditions)
        {
            if (!Fields.TryGetValue(cond.Field, out var descriptor))
            {
                errors.Add($"Неизвестное поле: \"{cond.Field}\". Доступные поля: {string.Join(", ", Fields.Keys)}");
                // An unknown field has no type, so its operator is not checked and the condition
                // yields exactly one error.
                continue;
            }

            // An unknown operator is in neither type set, so it adds only this error. "==" passes
            // for every type.
            if (!AllOperators.Contains(cond.Operator))
                errors.Add($"Неизвестный оператор: \"{cond.Operator}\". Доступные: {string.Join(", ", AllOperators)}");

            // String fields don't support relational operators
            if (descriptor.DataType is "numeric" or "duration" && StringOnlyOperators.Contains(cond.Operator))
                errors.Add($"Оператор \"{cond.Operator}\" несовместим с полем \"{cond.Field}\" (тип: {descriptor.DataType})");

            // Numeric/duration fields don't support 'contains'
            if (descriptor.DataType == "string" && NumericOnlyOperators.Contains(cond.Operator))
                errors.Add($"Оператор \"{cond.Operator}\" несовместим с полем \"{cond.Field}\" (тип: {descriptor.DataType}). Используйте == или contains");
        }

        // An empty conditions array is valid. All errors are collected rather than stopping at the
        // first.
        return new FieldValidationResult(errors.Count == 0, errors);
    }

    /// <summary>
    /// These sets must agree with the operator lists written out in GetFieldsDescription, or the
    /// prompt would offer operators that validation rejects.
    /// </summary>
    private static readonly HashSet<string> AllOperators = new()
        { "==", ">", "<", ">=", "<=", "contains" };
    private static readonly HashSet<string> StringOnlyOperators = new() { "contains" };
    private static readonly HashSet<string> NumericOnlyOperators = new() { ">", "<", ">=", "<=" };

    /// <summary>
    /// Returns all available fields with descriptions for the LLM prompt.
    /// </summary>
    public static string GetFieldsDescription()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Доступные поля для условий:");
        foreach (var (name, desc) in Fields)
        {
            // Every registered field uses one of the three types, so the fallback to "==" is never
            // reached with the current registry.
            var operators = desc.DataType switch
            {
                "string" => "==, contains",
                "numeric" => "==, >, <, >=, <=",
                "duration" => "==, >, <, >=, <= (значение в ISO 8601: PT2H, PT30M, PT1H30M)",
                _ => "=="
            };
            // For example: "  - step.name (string): Имя шага процесса. Операторы: ==, contains".
            sb.AppendLine($"  - {name} ({desc.DataType}): {desc.Description}. Операторы: {operators}");
        }
        return sb.ToString();
    }
}

/// <summary>
/// Describes a directive condition field with its data type for correct evaluation.
/// </summary>
public record FieldDescriptor(string Field, string DataType, string Description);

/// <summary>
/// Result of field validation against the registry.
/// </summary>
public record FieldValidationResult(bool IsValid, IReadOnlyList<string> Errors);
