/*
 * Recognizes the two placeholder keys for an element or connector label, by exact, case-sensitive
 * match.
 */
namespace WelveLia.Export.TipTapToDocx;

public static class RegulationPlaceholderFields
{
    public const string ElementLabel = "element.label";
    public const string ConnectorLabel = "connector.label";

    public static bool IsElementLabel(string fieldKey)
        => fieldKey == ElementLabel || fieldKey == ConnectorLabel;
}
