/*
 * Looks up object-instance values for the nodes that carry an object-source data set and overlays
 * those values onto node and property states without changing the input objects. GetForNodesAsync
 * picks out the qualifying node ids and calls the provider only when at least one exists. Its
 * result is the dictionary that the outer Apply reads: each node whose id is a key is rebuilt with
 * merged properties, and every other node is passed through unchanged.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.ProcessModeling.Map.ObjectSource;

public static class ObjectInstanceNodeValues
{
    public static async Task<IReadOnlyDictionary<Guid, ObjectInstanceResolution>> GetForNodesAsync(
        this IObjectInstanceValueProvider provider,
        Guid mapId,
        Guid branchId,
        IEnumerable<NodeState> nodes,
        CancellationToken cancellationToken
    )
    {
        // Nodes without ObjectSourceDataSetId are never sent to the provider, so they can never
        // receive instance values.
        List<Guid> nodeIds = nodes
            .Where(node => node.ObjectSourceDataSetId.HasValue)
            .Select(node => node.NodeId)
            .ToList();
        // An empty selection returns a fresh empty dictionary without calling the provider.
        if (nodeIds.Count == 0)
        {
            return new Dictionary<Guid, ObjectInstanceResolution>();
        }

        IReadOnlyDictionary<Guid, ObjectInstanceResolution> instances = await provider.GetAsync(
            mapId,
            branchId,
            nodeIds,
            cancellationToken
        );

        return instances;
    }

    public static List<NodeState> Apply(
        IEnumerable<NodeState> nodes,
        IReadOnlyDictionary<Guid, ObjectInstanceResolution> instances
    )
    {
        // A node missing from the dictionary is returned as the same reference, so the output list
        // has the same order and count as the input.
        return nodes
            .Select(node =>
                instances.TryGetValue(node.NodeId, out ObjectInstanceResolution? instance)
                    ? node with { Properties = Apply(node.Properties, instance) }
                    : node
            )
            .ToList();
    }

    public static List<NodePropertyState> Apply(
        IEnumerable<NodePropertyState>? properties,
        ObjectInstanceResolution instance
    )
    {
        // A null property list starts empty, and the copy leaves the caller's sequence untouched.
        List<NodePropertyState> result = properties?.ToList() ?? [];

        foreach (ObjectInstancePropertyValue value in instance.SourceOwnedProperties)
        {
            // Only the first property with the same template id is updated, so later duplicates
            // keep their old values.
            int index = result.FindIndex(property =>
                property.PropertyTemplateId == value.PropertyTemplateId
            );

            if (index >= 0)
            {
                // The record copy keeps PropertyId and every other field and replaces only Value.
                result[index] = result[index] with { Value = value.Value };
            }
            else
            {
                // Example: properties [T1="a", T2="b"] with source-owned [T2="x", T3="y"] give
                // [T1="a", T2="x", T3="y"].
                result.Add(
                    new NodePropertyState
                    {
                        PropertyId = Guid.Empty,
                        PropertyTemplateId = value.PropertyTemplateId,
                        Value = value.Value
                    }
                );
            }
        }

        return result;
    }
}
