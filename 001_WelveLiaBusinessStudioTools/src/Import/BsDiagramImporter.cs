using System.Diagnostics.CodeAnalysis;
using WelveLia.BusinessStudioTools.Import.Bpmn;
using WelveLia.BusinessStudioTools.Import.Epc;
using WelveLia.BusinessStudioTools.Parsing;
using WelveLia.BusinessStudioTools.Schema;
using WelveLia.PmmCore.Schema;
using WelveLia.Shared.Extensions;
using WelveLia.VisioTools;
using WelveLia.VisioTools.MapNotations;
using WelveLia.VisioTools.MapNotations.Common;
using WelveLia.VisioTools.MapNotations.DefaultBmpnNotation;
using WelveLia.VisioTools.MapNotations.DefaultEpcNotation;
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.BusinessStudioTools.Import;

/// <summary>
/// Coordinates per-diagram imports: converts a single <see cref="BsActivityDiagramFile"/> into a <see cref="ExportMap"/>,
/// applying the correct notation dialect and gateway shape rules based on the activity type.
/// </summary>
internal sealed class BsDiagramImporter
{
    private readonly BsModelRegistry _registry;
    private readonly ActivityNodesRegistry _nodesRegistry;
    private readonly BsComparisonsBuilder _comparisonsBuilder;

    /// <summary>
    /// Initializes a new <see cref="BsDiagramImporter"/> with the given model registry.
    /// </summary>
    /// <param name="registry">The parsed Business Studio model registry.</param>
    public BsDiagramImporter(BsModelRegistry registry)
    {
        _registry = registry;
        _nodesRegistry = new ActivityNodesRegistry(_registry);
        _comparisonsBuilder = new BsComparisonsBuilder(_registry);
    }

    /// <summary>
    /// Extracts the gateway operator type mapping from the registry.
    /// </summary>
    private Dictionary<string, string> BuildGatewayOperatorTypes()
    {
        // Gateways without an operator type are dropped before grouping. Grouping by GUID and
        // taking the first entry means a duplicated GUID cannot make ToDictionary throw.
        return _registry.Index<BsBpmnGateway>()
            .Where(gateway => gateway.OperatorType is not null)
            .GroupBy(gateway => gateway.GuidKey)
            .ToDictionary(group => group.Key, group => group.First().OperatorType!);
    }

    /// <summary>
    /// Extracts the activity type mapping from the registry.
    /// </summary>
    private Dictionary<string, string> BuildActivityTypes()
    {
        // Grouping works as for gateways: activities with no BPMN type are dropped, and the first
        // non-null type wins per GUID.
        return _registry.Index<BsActivityObsolete>()
            .Where(activity => activity.BpmnActivityType is not null)
            .GroupBy(activity => activity.GuidKey)
            .ToDictionary(group => group.Key, group => group.First().BpmnActivityType!);
    }

    /// <summary>
    /// Indexes all nodes of an export map with their owner activity identifiers so
    /// later imports can resolve parent nodes across activities.
    /// </summary>
    /// <param name="map">The produced export map.</param>
    /// <param name="ownerActivityId">The activity identifier that owns the map; defaults to the empty GUID.</param>
    [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Map is produced internally by Import, which already rejected null.")]
    public void IndexLinkedNodes(ExportMap map, string? ownerActivityId = null)
    {
        // A null Children collection counts as empty, so leaf nodes need no special case.
        var linkedNodes = map.Nodes.Flatten(node => node.Children ?? []);
        // Nodes from a map with no owner are filed under the empty GUID. ResolveParentNodeId can
        // still return them through its any-node fallback.
        ownerActivityId ??= Guid.Empty.ToString();

        foreach (var linkedNode in linkedNodes)
        {
            _nodesRegistry.Index(linkedNode, ownerActivityId);
        }
    }

    /// <summary>
    /// Imports a single EPC or BPMN diagram into an <see cref="ExportMap"/> document.
    /// </summary>
    /// <param name="diagram">The parsed diagram entity carrying the .vdx payload.</param>
    public ExportMap? Import(BsActivityDiagramFile diagram)
    {
        if (!diagram.HasFile)
        {
            return null;
        }

        var activity = _registry.Index<BsActivityObsolete>().GetByKey(diagram.GuidOwner);
        if (activity == null)
        {
            return null;
        }

        // This runs before the notation switch below, so an unsupported activity type throws with
        // the comparisons builder's message.
        var comparisons = _comparisonsBuilder.Build(diagram);

        var importer = activity.ActivityType.ToLower() switch
        {
            "epc" => new PSModelFromVisioImport(
                comparisons,
                new EpcNotationFactory(),
                new BsEpcShapeTypeAssigner(),
                new EpcShapeMarkerAssigner(),
                new DefaultConnectorTypeResolver(comparisons)),
            "bpmn" => new PSModelFromVisioImport(
                comparisons,
                new BpmnNotationFactory(),
                new BsBpmnShapeTypeAssigner(BuildGatewayOperatorTypes(), BuildActivityTypes()),
                new BpmnShapeMarkerAssigner(),
                new DefaultConnectorTypeResolver(comparisons)),
            _ => throw new NotSupportedException(
                $"Import of the {activity.ActivityType} notation from Business Studio is not supported."),
        };

        using var stream = new MemoryStream(diagram.FileBytes);
        // Only the first produced map is kept, and any further maps are discarded.
        var map = importer.GetImportModel(stream, false).Maps.FirstOrDefault();
        if (map is null)
        {
            return null;
        }

        map.Name = activity.Name ?? activity.ActivityName ?? map.Name;
        // The parent is resolved before this map's own nodes are indexed, so a map can never pick
        // one of its own nodes as its parent. A child diagram only finds its parent node if the
        // parent diagram was imported earlier.
        map.ParentNodeId = _nodesRegistry.ResolveParentNodeId(activity.Key);

        // Indexing afterwards makes this map's nodes available as parents for diagrams imported
        // later.
        IndexLinkedNodes(map, activity.Key);

        return map;
    }

    /// <summary>
    /// Tracks node identifiers by activity GUID and the owning activity GUID so the
    /// parent node of each imported map can be resolved deterministically.
    /// </summary>
    private sealed class ActivityNodesRegistry(BsModelRegistry registry)
    {
        /// <summary>
        /// This is keyed by the activity a node points to, then by the activity that owns the map
        /// holding that node, and it yields the node ID.
        /// </summary>
        private readonly Dictionary<string, ActivityNodesIndex> _indexes = [];

        public void Index(ExportNode node, string ownerActivityId)
        {
            // Nodes that reference no activity cannot serve as a parent and are not tracked.
            if (node.ActivityId is null)
            {
                return;
            }

            if (!_indexes.ContainsKey(node.ActivityId))
            {
                _indexes.Add(node.ActivityId, new ActivityNodesIndex());
            }

            // For each activity and owner pair, the first node indexed wins. Later nodes for the
            // same pair are ignored.
            _indexes.GetValueOrDefault(node.ActivityId)?.TryAdd(ownerActivityId, node.Id);
        }

        public string? ResolveParentNodeId(string activityId)
        {
            // If no imported map contains a node for this activity, it has no parent node.
            if (!_indexes.ContainsKey(activityId))
            {
                return null;
            }

            // The owner comes from the element index. An activity with no element entry gets no
            // parent, even if nodes for it were indexed.
            var ownerActivityId = registry.Index<BsActivityElement>().GetByKey(activityId)?.GuidOwner;
            if (ownerActivityId is null)
            {
                return null;
            }

            var index = _indexes.GetValueOrDefault(activityId)!;
            // The node placed in the owner's own map is preferred. Otherwise a node for the same
            // activity from any other map is used.
            return index.TryGetValue(ownerActivityId, out var parentNodeId) ? parentNodeId : index.Values.FirstOrDefault();
        }

        [SuppressMessage(
            "Design",
            "CA1710:Identifiers should have correct suffix",
            Justification = "ActivityNodesIndex maps owner activity GUIDs to node identifiers; it is naturally a dictionary specialisation despite the suffix heuristic.")]
        private sealed class ActivityNodesIndex : Dictionary<string, string>
        {
        }
    }
}
