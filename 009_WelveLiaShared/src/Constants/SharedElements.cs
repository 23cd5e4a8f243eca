/*
 * Holds one element type name, the same text as MapStyles.ElementTypes.Callout.
 */
namespace WelveLia.Shared.Constants;

public static class SharedElements
{
    public const string CALLOUT = "callout";
}
