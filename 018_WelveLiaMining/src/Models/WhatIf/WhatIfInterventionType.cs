/*
 * String identifiers for the four intervention kinds a what-if scenario can describe.
 */
namespace WelveLia.Mining.Models.WhatIf;

public static class WhatIfInterventionType
{
    public const string SpeedUp = "speed-up";
    public const string Eliminate = "eliminate";
    public const string ReduceRework = "reduce-rework";
    public const string InsertActivity = "insert-activity";
}
