/*
 * Line style names for flows, held as lowercase string identifiers.
 */
namespace WelveLia.Shared.Constants;

public static class FlowStyle
{
    public const string Solid = "solid";
    public const string Dashed = "dashed";
    public const string Dotted = "dotted";
    public const string Thick = "thick";
}
