/*
 * String values for a KPI target's outcome: met, violated or not applicable.
 */
namespace WelveLia.Mining.Models.Kpi;

public static class KpiStatus
{
    public const string Met = "met";
    public const string Violated = "violated";
    public const string NotApplicable = "not-applicable";
}
