/*
 * String constants for causal-analysis results: three confidence levels and four verdicts, one of
 * which marks an effect that cannot be measured.
 */
namespace WelveLia.Mining.Models.Causal;

public static class CausalConfidence
{
    public const string High = "high";
    public const string Medium = "medium";
    public const string Low = "low";
}

public static class CausalVerdict
{
    public const string Improved = "improved";
    public const string Unchanged = "unchanged";
    public const string Worsened = "worsened";
    public const string Uncertain = "uncertain";

    public const string NotMeasurable = "not-measurable";
}
