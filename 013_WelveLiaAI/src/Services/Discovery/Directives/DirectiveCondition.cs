/*
 * Defines one rule condition and stores condition lists as camelCase JSON, so the property names
 * become field, operator and value; reading back yields an empty list for a null or empty string
 * and for JSON null.
 */
using System.Text.Json;

namespace WelveLia.AI.Services.Discovery.Directives;

/// <summary>
/// Одно условие правила: поле, оператор и значение.
/// </summary>
public record DirectiveCondition(string Field, string Operator, string Value);

/// <summary>
/// JSON-сериализация списка условий правила (camelCase).
/// </summary>
public static class DirectiveConditionSerializer
{
    /// <summary>
    /// One shared options instance, so Serialize and Deserialize always use the same naming policy.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static string Serialize(IReadOnlyList<DirectiveCondition> conditions)
    {
        return JsonSerializer.Serialize(conditions, Options);
    }

    public static IReadOnlyList<DirectiveCondition> Deserialize(string json)
    {
        // Null or empty input means no stored conditions and gives an empty list without parsing.
        if (string.IsNullOrEmpty(json))
        {
            return new List<DirectiveCondition>();
        }

        return JsonSerializer.Deserialize<List<DirectiveCondition>>(json, Options)
            ?? new List<DirectiveCondition>();
    }
}
