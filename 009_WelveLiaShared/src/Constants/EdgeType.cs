/*
 * String identifiers for edge line styles, compared as exact, case-sensitive text.
 */
namespace WelveLia.Shared.Constants;

public static class EdgeType
{
    public const string STEP = "step";
    public const string SMOOTHSTEP = "smoothstep";
    public const string STRAIGHT = "straight";
    public const string SKEWER = "skewer";

    public const string EMPTY = "";
}
