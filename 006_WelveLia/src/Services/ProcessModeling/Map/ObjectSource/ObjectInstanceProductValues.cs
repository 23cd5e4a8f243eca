/*
 * Folds resolved object-instance values into the product property rows that are about to be
 * inserted, changing both the list and its rows in place. Merge indexes the node-type rows by
 * element id and creates a row for each instance node that has none. It then calls Apply, which
 * overwrites or appends the instance's source-owned values in that row's Properties. New rows are
 * added to valuesToInsert, so the caller sees every change through the list it passed in.
 */
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Projections.Models.Properties;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.ProcessModeling.Map.ObjectSource;

public static class ObjectInstanceProductValues
{
    /// <summary>
    /// Only rows created by Merge receive this marker, and existing rows keep their own SourceInfo.
    /// </summary>
    public const string SourceInfo = "Object instance snapshot";

    public static void Merge(
        List<ProductPropertyValue> valuesToInsert,
        IReadOnlyDictionary<Guid, ObjectInstanceResolution> instances,
        Guid mapId,
        int publishedVersionNumber,
        DateTimeOffset evaluatedAt
    )
    {
        // Only Node rows are indexed, and ToDictionary throws if two Node rows share an ElementId.
        Dictionary<Guid, ProductPropertyValue> nodeValues = valuesToInsert
            .Where(value => value.ElementType == PropertyElementType.Node)
            .ToDictionary(value => value.ElementId);

        foreach ((Guid nodeId, ObjectInstanceResolution instance) in instances)
        {
            if (!nodeValues.TryGetValue(nodeId, out ProductPropertyValue? product))
            {
                // A new row starts with no properties and takes evaluatedAt as its
                // LastEvaluatedAt, while existing rows keep their timestamp.
                product = new ProductPropertyValue
                {
                    Id = Guid.NewGuid(),
                    MapId = mapId,
                    PublishedVersionNumber = publishedVersionNumber,
                    ElementId = nodeId,
                    ElementType = PropertyElementType.Node,
                    Properties = [],
                    LastEvaluatedAt = evaluatedAt,
                    SourceInfo = SourceInfo
                };
                valuesToInsert.Add(product);
                // This keeps the lookup in step with the list for the rest of the loop.
                nodeValues[nodeId] = product;
            }

            // The row object is shared with valuesToInsert, so the property changes made here show
            // up in the list.
            Apply(product, instance);
        }
    }

    private static void Apply(
        ProductPropertyValue nodeValues,
        ObjectInstanceResolution instance
    )
    {
        foreach (ObjectInstancePropertyValue value in instance.SourceOwnedProperties)
        {
            int index = nodeValues.Properties.FindIndex(property =>
                property.PropertyTemplateId == value.PropertyTemplateId
            );
            // A match that is a NodePropertyState is copied with the new Value. If there is no
            // match, or the match is another PropertyStateBase type, a new NodePropertyState
            // holding only the template id and value is built instead.
            var aggregateValue =
                index >= 0 && nodeValues.Properties[index] is NodePropertyState existing
                    ? (PropertyStateBase)existing with { Value = value.Value }
                    : new NodePropertyState
                    {
                        PropertyId = Guid.Empty,
                        PropertyTemplateId = value.PropertyTemplateId,
                        Value = value.Value
                    };
            // A match of another state type is replaced in place by the new node state, and its
            // other fields are lost.
            if (index >= 0)
            {
                nodeValues.Properties[index] = aggregateValue;
            }
            else
            {
                nodeValues.Properties.Add(aggregateValue);
            }
        }
    }
}
