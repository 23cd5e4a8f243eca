/*
 * Tests one string against a single configured condition and serializes that condition as JSON.
 * Operator picks the condition, and Match reads only the operand field that belongs to it.
 * Operator is written as its enum name, and null string operands are left out of the output. All
 * comparisons ignore case using ordinal rules.
 */
using System.Text.Json.Serialization;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Shared.Models.RecordingRules;

public class ApplicationFilter
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PolicyFilterOperator Operator { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Contains { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string NotContains { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string StartsWith { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string NotStartsWith { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string EndsWith { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string NotEndsWith { get; set; }

    /// <summary>
    /// Equal and NotEqual start as empty lists, so Match can check their Count without a null test.
    /// </summary>
    public List<string> Equal { get; set; } = [];

    public List<string> NotEqual { get; set; } = [];

    public bool Match(string value)
    {
        // A blank operand, an empty list or an unlisted operator gives false, so even a Not*
        // filter with no operand rejects everything. For example, with StartsWith set to "chr",
        // the value "Chrome.exe" matches. The six substring cases call methods on value, so value
        // must not be null there.
        return Operator switch
        {
            PolicyFilterOperator.Contains when !string.IsNullOrEmpty(Contains) =>
                value.Contains(Contains, StringComparison.OrdinalIgnoreCase),
            PolicyFilterOperator.NotContains when !string.IsNullOrEmpty(NotContains) =>
                !value.Contains(NotContains, StringComparison.OrdinalIgnoreCase),
            PolicyFilterOperator.StartsWith when !string.IsNullOrEmpty(StartsWith) =>
                value.StartsWith(StartsWith, StringComparison.OrdinalIgnoreCase),
            PolicyFilterOperator.NotStartsWith when !string.IsNullOrEmpty(NotStartsWith) =>
                !value.StartsWith(NotStartsWith, StringComparison.OrdinalIgnoreCase),
            PolicyFilterOperator.EndsWith when !string.IsNullOrEmpty(EndsWith) =>
                value.EndsWith(EndsWith, StringComparison.OrdinalIgnoreCase),
            PolicyFilterOperator.NotEndsWith when !string.IsNullOrEmpty(NotEndsWith) =>
                !value.EndsWith(NotEndsWith, StringComparison.OrdinalIgnoreCase),
            PolicyFilterOperator.Equals when (Equal.Count > 0) =>
                Equal.Contains(value, StringComparer.OrdinalIgnoreCase),
            PolicyFilterOperator.NotEquals when (NotEqual.Count > 0) =>
                !NotEqual.Contains(value, StringComparer.OrdinalIgnoreCase),
            _ => false
        };
    }
}
