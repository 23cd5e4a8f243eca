/*
 * Cuts one object type out of an OcDfg that is already built, turning its per-type node counts and
 * type-tagged edges into a single-type OcelPerspective without going back to the events.
 */
namespace WelveLia.AI.Services.Ocpm;

using WelveLia.AI.Models.Ocpm;
using WelveLia.Mining.Models;
using DfgEdge = WelveLia.Mining.Models.DfgEdge;
using DfgNode = WelveLia.Mining.Models.DfgNode;

public static class OcDfgProjection
{
    public static OcelPerspective ToPerspective(OcDfg ocDfg, string objectType)
    {
        // Keeps only activities seen for this type and uses that type's count as the node
        // frequency; per-type node durations are not carried over.
        var nodes = ocDfg.Nodes
            .Where(node => node.FrequencyByType.ContainsKey(objectType))
            .Select(node => new DfgNode(
                node.Activity,
                node.FrequencyByType[objectType],
                TimeSpan.Zero,
                false,
                false))
            .ToList();

        var edges = ocDfg.Edges
            .Where(edge => edge.ObjectType == objectType)
            .Select(edge => new DfgEdge(
                edge.Source,
                edge.Target,
                edge.Frequency,
                edge.AvgDuration))
            .ToList();

        return new OcelPerspective
        {
            ObjectType = objectType,
            Dfg = new WelveLia.Mining.Models.DirectlyFollowsGraph(nodes, edges),
            Traces = [], // Traces are not available from the OCµDFG
            ObjectCount = ocDfg.ObjectCounts.GetValueOrDefault(objectType, 0)
        };
    }
}
