/*
 * Works out the inputs, outputs, IT systems and performer for each process step from the exported
 * diagram. The constructor indexes nodes by id and indexes association connectors under both of
 * their endpoints. Resolve then looks up the associations touching a step, classifies the node at
 * the other end, and walks up the step's parent chain to find its pool. Nothing changes after
 * construction, so one resolver can serve every step of the same diagram.
 */
namespace WelveLia.Export.TipTapToDocx.StepsTable;

using System.Collections.Generic;

using WelveLia.Shared.Enums;

public sealed class StepArtifactResolver
{
    /// <summary>
    /// Only connectors whose type is in this set are indexed; links with no connection type are
    /// skipped.
    /// </summary>
    private static readonly IReadOnlySet<ConnectionType> AssociationTypes = new HashSet<ConnectionType>
    {
        ConnectionType.Association,
        ConnectionType.Association, // the BPMN association is Association
    };

    private readonly Dictionary<Guid, NodeForExport> _nodesById;
    private readonly Dictionary<Guid, List<ConnectorForExport>> _associationsByElement;

    public StepArtifactResolver(
        IReadOnlyList<NodeForExport> nodes,
        IReadOnlyList<ConnectorForExport> links)
    {
        // DistinctBy keeps the first node for each id, so ToDictionary cannot throw on repeated
        // ids.
        _nodesById = nodes.DistinctBy(node => node.Id).ToDictionary(node => node.Id);

        var associations = links
            .Where(link => link.ConnectionType is { } type && AssociationTypes.Contains(type))
            .ToList();

        _associationsByElement = [];
        foreach (var association in associations)
        {
            // Each association is filed under both its source and its target, so a step finds it
            // whichever end the step sits on.
            AddToIndex(association.SourceId, association);
            AddToIndex(association.TargetId, association);
        }
    }

    public StepArtifacts Resolve(ProcessStep step)
    {
        var inputs = new List<string>();
        var outputs = new List<string>();
        var itSystems = new List<string>();

        // A step with no associations gets an empty list and yields empty inputs, outputs and IT
        // systems.
        foreach (var association in _associationsByElement.GetValueOrDefault(step.Id, []))
        {
            var otherElementId = association.SourceId == step.Id
                ? association.TargetId
                : association.SourceId;

            // Associations that point at an id with no exported node are ignored.
            if (!_nodesById.TryGetValue(otherElementId, out var otherNode))
            {
                continue;
            }

            var label = otherNode.Label ?? string.Empty;

            // Unlabelled artifacts are dropped, since they would only add blank entries to the
            // table.
            if (label.Length == 0)
            {
                continue;
            }

            // Data stores count as IT systems whichever way the association points.
            if (otherNode.Type == StepElementTypes.DataStore)
            {
                AddUnique(itSystems, label);
            }
            else if (otherNode.Type == StepElementTypes.DataObject)
            {
                // An outgoing association marks an output, any other an input.
                if (association.SourceId == step.Id && association.TargetId == otherElementId)
                {
                    AddUnique(outputs, label);
                }
                else
                {
                    AddUnique(inputs, label);
                }
            }
        }

        // The performer is the label of the nearest pool ancestor, or an empty string.
        var performer = ResolvePerformer(step);

        return new StepArtifacts(inputs, outputs, itSystems, performer);
    }

    private string ResolvePerformer(ProcessStep step)
    {
        var parentId = step.Node.ParentId;
        // The visited set stops the walk if the parent ids form a loop, for example A to B and
        // back to A.
        var visited = new HashSet<Guid>();

        // Walk up the parent chain until a pool is found; empty when no pool is an ancestor.
        while (parentId is { } currentId && visited.Add(currentId)
            && _nodesById.TryGetValue(currentId, out var parentNode))
        {
            // The first pool found going upward wins, so an inner pool takes precedence over an
            // outer one.
            if (StepElementTypes.Pools.Contains(parentNode.Type))
            {
                return parentNode.Label ?? string.Empty;
            }

            parentId = parentNode.ParentId;
        }

        return string.Empty;
    }

    private void AddToIndex(Guid elementId, ConnectorForExport association)
    {
        if (!_associationsByElement.TryGetValue(elementId, out var connected))
        {
            connected = [];
            _associationsByElement[elementId] = connected;
        }

        connected.Add(association);
    }

    /// <summary>
    /// List.Contains compares strings exactly, so duplicate labels are dropped, entries keep their
    /// first-seen order, and labels that differ only in case are both kept.
    /// </summary>
    private static void AddUnique(List<string> target, string value)
    {
        if (!target.Contains(value))
        {
            target.Add(value);
        }
    }
}
