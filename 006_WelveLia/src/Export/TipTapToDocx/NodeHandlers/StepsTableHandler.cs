/*
 * Renders a node as a Word table of process steps, taken from the map in the conversion context.
 * Handle turns the node's column attribute into the visible columns and collects up to 500 steps.
 * It then resolves each step's previous and next links and its artifacts. It builds a header row
 * plus one numbered row per step and appends the table to the current container. It produces
 * nothing when the map, the localized strings, the visible columns or the steps are missing.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using WelveLia.Export.TipTapToDocx.StepsTable;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

public static class StepsTableHandler
{
    /// <summary>
    /// Hex RGB fill for the header cell shading.
    /// </summary>
    private const string HeaderFill = "E8E8E8";

    public static void Handle(TipTapNode node, ConversionContext context)
    {
        // Without a map there is nothing to list, so no table and no warning are produced.
        if (context.MapContext is null)
            return;

        var localized = context.Localized.StepsTable;
        if (localized is null)
            return;

        var config = new StepsTableConfig(localized.ColumnTitles, context.PropertyNames);
        // Hidden columns are dropped here, and the order that remains fixes the cell order of the
        // header and every step row.
        var columns = config.Parse(ReadColumnsAttr(node.Attrs))
            .Where(column => column.Visible)
            .ToList();

        if (columns.Count == 0)
            return;

        var nodes = context.MapContext.Nodes;
        var connections = context.MapContext.ConnectorLinks ?? Array.Empty<ConnectorForExport>();
        var ignoreEvents = ReadBoolAttr(node.Attrs, "ignoreEvents");

        var collector = new StepCollector(localized.Strings);
        // The warning below reports the same 500 limit, so both values must change together.
        var collected = collector.Collect(nodes, 500, ignoreEvents);
        if (collected.Steps.Count == 0)
            return;

        if (collected.Truncated)
        {
            context.Warnings.Add(string.Format(
                CultureInfo.CurrentCulture,
                localized.Strings.TruncationWarning,
                500));
        }

        var linkResolver = new StepLinkResolver(nodes, connections, localized.Strings, ignoreEvents);
        // Each row looks up its links by step id, so this result needs an entry for every
        // collected step.
        var links = linkResolver.ResolveAll(collected.Steps);

        var artifactResolver = new StepArtifactResolver(nodes, connections);

        var tableStyleId = TableStyleResolver.ResolveTableStyleId(context.MainPart);
        var table = new Table(BuildTableProperties(tableStyleId));
        table.AppendChild(BuildTableGrid(columns.Count));
        table.AppendChild(BuildHeaderRow(columns));

        // Numbers start at 1 and follow collection order, so the third collected step shows 3.
        var number = 0;
        foreach (var step in collected.Steps)
        {
            number++;
            var row = new StepRow(step, number, links[step.Id], artifactResolver.Resolve(step));
            table.AppendChild(BuildStepRow(columns, row));
        }

        context.CurrentContainer.AppendChild(table);
    }

    private static TableProperties BuildTableProperties(string? tableStyleId)
    {
        var properties = new TableProperties();
        if (tableStyleId is not null)
        {
            properties.AppendChild(new TableStyle { Val = tableStyleId });
        }

        // Percentage widths are in fiftieths of a percent, so 5000 makes the table span the full
        // text width.
        properties.AppendChild(new TableWidth
        {
            Type = TableWidthUnitValues.Pct,
            Width = "5000"
        });

        // Without a table style, draw single-line borders explicitly.
        if (tableStyleId is null)
        {
            // Border size is in eighths of a point, so 4 draws half-point lines on the outer and
            // inner edges.
            properties.AppendChild(new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4 },
                new LeftBorder { Val = BorderValues.Single, Size = 4 },
                new BottomBorder { Val = BorderValues.Single, Size = 4 },
                new RightBorder { Val = BorderValues.Single, Size = 4 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }));
        }

        return properties;
    }

    private static TableGrid BuildTableGrid(int columnCount)
    {
        var grid = new TableGrid();
        // The grid columns carry no width, which leaves column sizing to the percentage table
        // width.
        for (var i = 0; i < columnCount; i++)
        {
            grid.AppendChild(new GridColumn());
        }

        return grid;
    }

    private static TableRow BuildHeaderRow(IReadOnlyList<StepColumn> columns)
    {
        var row = new TableRow();
        foreach (var column in columns)
        {
            row.AppendChild(BuildCell(column.Title, HeaderFill, bold: true));
        }

        return row;
    }

    private static TableRow BuildStepRow(IReadOnlyList<StepColumn> columns, StepRow row)
    {
        var tableRow = new TableRow();
        foreach (var column in columns)
        {
            tableRow.AppendChild(BuildCell(CellText(column, row), fill: null, bold: false));
        }

        return tableRow;
    }

    private static string CellText(StepColumn column, StepRow row)
    {
        // An unknown key that is not custom gives an empty cell. A custom key reads the step's own
        // property and gives an empty cell if that property is missing.
        return column.Key switch
        {
            "stepNumber" => row.Number.ToString(CultureInfo.InvariantCulture),
            "stepName" => row.Step.Name,
            "previousStep" => Join(row.Links.Previous),
            "nextStep" => Join(row.Links.Next),
            "condition" => Join(row.Links.Conditions),
            "input" => Join(row.Artifacts.Inputs),
            "output" => Join(row.Artifacts.Outputs),
            "itSystems" => Join(row.Artifacts.ItSystems),
            "performer" => row.Artifacts.Performer,
            _ => column.Custom
                ? row.Step.Node.Properties.GetValueOrDefault(column.Key, string.Empty)
                : string.Empty,
        };
    }

    /// <summary>
    /// An empty list yields an empty string, so the cell stays blank.
    /// </summary>
    private static string Join(IReadOnlyList<string> values) => string.Join(", ", values);

    private static TableCell BuildCell(string text, string? fill, bool bold)
    {
        var cell = new TableCell();

        // Body cells pass a null fill and get no cell properties at all.
        if (fill is not null)
        {
            cell.TableCellProperties = new TableCellProperties
            {
                Shading = new Shading
                {
                    Val = ShadingPatternValues.Clear,
                    Fill = fill
                }
            };
        }

        var run = new Run();
        if (bold)
        {
            run.RunProperties = new RunProperties { Bold = new Bold() };
        }

        // Preserve keeps leading and trailing spaces, which Word would otherwise drop.
        run.AppendChild(new Text(text) { Space = SpaceProcessingModeValues.Preserve });

        // A table cell must contain at least one paragraph, so even an empty text still gets one.
        cell.AppendChild(new Paragraph(run));
        return cell;
    }

    private static string? ReadColumnsAttr(IReadOnlyDictionary<string, System.Text.Json.JsonElement>? attrs)
    {
        if (attrs is null || !attrs.TryGetValue("columns", out var element))
            return null;

        // A value that is not a string counts the same as a missing attribute.
        return element.ValueKind == System.Text.Json.JsonValueKind.String
            ? element.GetString()
            : null;
    }

    private static bool ReadBoolAttr(
        IReadOnlyDictionary<string, System.Text.Json.JsonElement>? attrs,
        string name)
    {
        if (attrs is null)
            return false;

        // Only a JSON true enables the flag. A string such as "true" or the number 1 yields false.
        return attrs.TryGetValue(name, out var element)
            && element.ValueKind == System.Text.Json.JsonValueKind.True;
    }

    /// <summary>
    /// Bundles one step with its display number and its resolved links and artifacts for CellText.
    /// </summary>
    private sealed record StepRow(ProcessStep Step, int Number, StepLinks Links, StepArtifacts Artifacts);
}
