/*
 * String values for the three case risk levels: low, medium and high.
 */
namespace WelveLia.Mining.Models.Risk;

public static class CaseRiskLevel
{
    public const string Low = "low";
    public const string Medium = "medium";
    public const string High = "high";
}
