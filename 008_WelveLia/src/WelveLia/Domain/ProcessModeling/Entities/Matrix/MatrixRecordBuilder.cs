/*
 * Turns node states into matrix records by resolving row, column, cell and extra axis values
 * through MatrixAxisValueResolver and then passing them through an optional formatter. Build reads
 * the axis definitions from a Matrix, calls BuildForNode once per node and drops nodes that yield
 * no record. Only the cell goes through ResolveWithAdditional, so only the cell can carry extra
 * information when requested; the other values are plain formatted strings.
 */
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

public static class MatrixRecordBuilder
{
    /// <summary>
    /// One record per node that has a cell value, in the order of the nodes.
    /// </summary>
    public static IReadOnlyList<MatrixRecord> Build(
        Matrix matrix,
        IEnumerable<NodeState> nodes,
        bool showAdditionalInfoForCell,
        Func<int, string, string>? formatPropertyValue)
    {
        // The axis columns are rebuilt for each node from the same matrix values. OfType removes
        // the null results of nodes without a cell value and keeps the nodes' order.
        return nodes
            .Select(node => BuildForNode(
                node,
                new MatrixAxisColumn(matrix.RowPropertyTemplateId, matrix.RowSystemProperty),
                new MatrixAxisColumn(matrix.ColumnPropertyTemplateId, matrix.ColumnSystemProperty),
                new MatrixAxisColumn(matrix.CellPropertyTemplateId, matrix.CellSystemProperty),
                matrix.AdditionalProperties.Select(property => new MatrixAxisColumn(property.PropertyTemplateId, property.SystemProperty)),
                formatPropertyValue,
                showAdditionalInfoForCell))
            .OfType<MatrixRecord>()
            .ToList();
    }

    /// <summary>
    /// The cell keeps the resolver's additional info; row, column and extra properties keep only
    /// their formatted value. A node without a cell value gives no record.
    /// </summary>
    public static MatrixRecord? BuildForNode(
        NodeState node,
        MatrixAxisColumn rowProperty,
        MatrixAxisColumn columnProperty,
        MatrixAxisColumn cellProperty,
        IEnumerable<MatrixAxisColumn>? additionalProperties = null,
        Func<int, string, string>? formatPropertyValue = null,
        bool showAdditionalInfoForCell = false
    )
    {
        // Formatting applies only when a template id, a value and a formatter are all present;
        // otherwise the raw value, possibly null, passes through. For example, template 5 with
        // value 'x' returns formatPropertyValue(5, 'x'), while a system property with no template
        // id stays unformatted.
        string? Format(int? propertyTemplateId, string? value)
        {
            if (!propertyTemplateId.HasValue || value is null || formatPropertyValue is null)
                return value;

            return formatPropertyValue(propertyTemplateId.Value, value);
        }

        string? ResolveFormatted(
            NodeState node,
            int? propertyTemplateId,
            SystemPropertyKind? systemProperty
        )
        {
            // The formatter receives the template id, never the system property.
            var value = MatrixAxisValueResolver.Resolve(node, propertyTemplateId, systemProperty);
            return Format(propertyTemplateId, value);
        }

        MatrixAxisResolvedValue ResolveFormattedWithAdditional(
            NodeState node,
            int? propertyTemplateId,
            SystemPropertyKind? systemProperty
        )
        {
            // The flag decides whether the resolver supplies additional info for the cell.
            var resolved = MatrixAxisValueResolver.ResolveWithAdditional(
                node,
                propertyTemplateId,
                systemProperty,
                showAdditionalInfoForCell
            );

            // Only Value is replaced by its formatted form; AdditionalValue is kept exactly as
            // resolved.
            return resolved with
            {
                Value = Format(propertyTemplateId, resolved.Value)
            };
        }

        // The cell is resolved first because a missing cell value means no record, so the other
        // axes are then never resolved.
        var cell = ResolveFormattedWithAdditional(node, cellProperty.PropertyTemplateId, cellProperty.SystemProperty);
        // Format leaves a null value null, so this is null when the resolver or the formatter
        // returned none.
        if (cell.Value is null)
            return null;

        // Row and column may be null. Extra properties that resolve to null or empty text are left
        // out, so the list can be shorter than additionalProperties.
        return new MatrixRecord(
            node.NodeId,
            ResolveFormatted(node, rowProperty.PropertyTemplateId, rowProperty.SystemProperty),
            ResolveFormatted(node, columnProperty.PropertyTemplateId, columnProperty.SystemProperty),
            cell.Value,
            cell.AdditionalValue,
            (additionalProperties ?? [])
                .Select(property => ResolveFormatted(node, property.PropertyTemplateId, property.SystemProperty))
                .Where(value => !string.IsNullOrEmpty(value))
                .Select(value => new MatrixAdditionalValue(value))
                .ToList());
    }
}
