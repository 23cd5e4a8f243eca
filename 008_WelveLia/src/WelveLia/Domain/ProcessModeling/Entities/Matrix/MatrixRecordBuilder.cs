using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

public static class MatrixRecordBuilder
{
    /// <summary>
    /// X and Y keep the resolver's additional info; extra properties keep only their formatted
    /// value.
    /// </summary>
    public static MatrixRecord BuildForNode(
        NodeState node,
        int matrixId,
        MatrixAxisColumn xProperty,
        MatrixAxisColumn yProperty,
        IEnumerable<MatrixAdditionalProperty>? additionalProperties = null,
        Func<int, string, string>? formatPropertyValue = null,
        bool showAdditionalInfoForCell = false
    )
    {
        string? Format(int? propertyTemplateId, string? value)
        {
            // Formatting needs a template id, a value and a formatter. Otherwise the value passes
            // through, so values without a template id are never formatted.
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
            var value = MatrixAxisValueResolver.Resolve(node, propertyTemplateId, systemProperty);
            return Format(propertyTemplateId, value);
        }

        MatrixAxisResolvedValue ResolveFormattedWithAdditional(
            NodeState node,
            int? propertyTemplateId,
            SystemPropertyKind? systemProperty
        )
        {
            var resolved = MatrixAxisValueResolver.ResolveWithAdditional(
                node,
                propertyTemplateId,
                systemProperty,
                showAdditionalInfoForCell
            );

            // Copies the resolved record and replaces only Value, keeping its additional info.
            return resolved with
            {
                Value = Format(propertyTemplateId, resolved.Value)
            };
        }

        // Empty or null additional values are dropped, so the list can be shorter than
        // additionalProperties. The remaining values keep their order.
        return new MatrixRecord
        {
            MatrixId = matrixId,
            NodeStateId = node.Id,
            NodeTemplateId = node.NodeTemplateId,
            X = ResolveFormattedWithAdditional(node, xProperty.PropertyTemplateId, xProperty.SystemProperty),
            Y = ResolveFormattedWithAdditional(node, yProperty.PropertyTemplateId, yProperty.SystemProperty),
            AdditionalValues = (additionalProperties ?? [])
                .Select(property => ResolveFormatted(node, property.PropertyTemplateId, property.SystemProperty))
                .Where(value => !string.IsNullOrEmpty(value))
                .Select(value => new MatrixAdditionalValue(value))
                .ToList()
        };
    }
}
