/*
 * String constants that match the type field of TipTap JSON nodes for the DOCX export. They cover
 * text blocks, lists, table parts, breaks, custom export nodes and inline nodes.
 */
namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

public static class TipTapNodeTypes
{
    public const string Heading = "heading";
    public const string Paragraph = "paragraph";
    public const string BulletList = "bulletList";
    public const string OrderedList = "orderedList";
    public const string ListItem = "listItem";

    public const string Table = "table";
    public const string TableRow = "tableRow";
    public const string TableCell = "tableCell";
    /// <summary>
    /// Header cells carry tableHeader rather than tableCell, so a check against TableCell alone
    /// skips them.
    /// </summary>
    public const string TableHeader = "tableHeader";

    public const string PageBreak = "pageBreak";
    public const string SectionBreak = "sectionBreak";
    public const string IterationGroup = "iterationGroup";

    /// <summary>
    /// These three names are custom export nodes rather than built-in TipTap nodes. The comparison
    /// is by exact camelCase string.
    /// </summary>
    public const string AllValues = "allValues";
    public const string StepsTable = "stepsTable";
    public const string MapImage = "mapImage";

    /// <summary>
    /// Узел оглавления TipTap.
    /// </summary>
    public const string TableOfContents = "tableOfContents";

    /// <summary>
    /// Inline nodes. Formatting marks sit on text nodes and are named separately in
    /// TipTapMarkTypes.
    /// </summary>
    public const string Text = "text";
    public const string PropertyPlaceholder = "propertyPlaceholder";
    public const string HardBreak = "hardBreak";
}
