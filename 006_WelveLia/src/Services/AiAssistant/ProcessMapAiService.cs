/*
 * Turns a tree of maps proposed by the AI into real maps. CreateSpaceAsync walks a clone of the
 * tree breadth first and creates each item's map under the map already created for its parent. It
 * then fills that map with nodes and connectors through one batch of draft changes. Nodes are
 * matched to notation elements by type name, and connectors are kept only between nodes that were
 * added. The result is the root's map Id and the tree's space name.
 */
using WelveLia.Application.Commands.Map;
using WelveLia.Application.Commands.Map.Connectors;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.DTOs.Gpt.Map;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Application.Extensions;
using WelveLia.Application.Interfaces.Ai;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Services.Interfaces;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.AiAssistant;

public class ProcessMapAiService : IProcessMapAiService
{
	private readonly IMapApplicationService _mapApplicationService;
	private readonly IDisplaySettingsService _displaySettingsService;
	private readonly ILogger<ProcessMapAiService> _logger;
	private const string DefaultNotation = "bpmn";

	public ProcessMapAiService(
		IMapApplicationService mapApplicationService,
		IDisplaySettingsService displaySettingsService,
		ILogger<ProcessMapAiService> logger)
	{
		_mapApplicationService = mapApplicationService;
		_displaySettingsService = displaySettingsService;
		_logger = logger;
	}

    public async Task<(Guid MapId, string RootName)> CreateSpaceAsync(
        AiTreeDto originalMap,
        UserDto user,
        CancellationToken cancellationToken)
    {
        var notationElements = await _displaySettingsService.GetAllNotationElements(cancellationToken);
        var clonedTree = originalMap.DeepCloneWithNewGuids();
        // Only the first item without a parent counts as root; a tree with none throws before any
        // map is created.
        var root = clonedTree.Items.FirstOrDefault(item => item.ParentId is null)
                   ?? throw new InvalidOperationException("В предложенном ИИ дереве нет корневого элемента");
        var createdMapIds = new Dictionary<Guid, Guid>();

        // Breadth-first order puts a parent's map Id in createdMapIds before its children are
        // reached, so the null fallback applies only to root items.
        foreach (var item in OrderByDepth(clonedTree))
        {
            var parentMapId = item.ParentId is { } parentId && createdMapIds.TryGetValue(parentId, out var mapId)
                ? mapId
                : (Guid?)null;
            var notation = string.IsNullOrEmpty(item.Map?.Notation) ? DefaultNotation : item.Map!.Notation;
            // Level is clamped to at least 1 before the byte cast, so a level of 0 or -2 is sent
            // as 1.
            var (branchMapId, branchId) = await _mapApplicationService.CreateNewMapAsync(
                item.Name,
                notation,
                (byte)Math.Max(1, item.Level),
                user.Id,
                null,
                ct: cancellationToken,
                parentMapId: parentMapId);
            createdMapIds[item.Id] = branchMapId;

            if (item.Map is not null)
                await ApplyMapContentAsync(user, branchMapId, branchId, item.Map, notationElements, cancellationToken);
        }

        return (createdMapIds[root.Id], clonedTree.SpaceName);
    }

    private async Task ApplyMapContentAsync(
        UserDto user,
        Guid mapId,
        Guid branchId,
        AiMapDto map,
        IReadOnlyDictionary<int, NotationElementDTO> notationElements,
        CancellationToken cancellationToken)
    {
        var actions = new List<BaseMapCommand>();
        // One action Id is shared by every command in the batch.
        var actionId = Guid.NewGuid();
        var createdNodeIds = new HashSet<Guid>();

        foreach (var aiNode in map.Nodes)
        {
            // Lookup is by element name, ignoring case. A node of unknown type is logged and
            // skipped, and any connector touching it is dropped below.
            var notationElement = notationElements.Values.FirstOrDefault(
                element => string.Equals(element.Name, aiNode.Type, StringComparison.OrdinalIgnoreCase));
            if (notationElement is null)
            {
                _logger.LogWarning("NotationElement не найден для типа: {NodeType}", aiNode.Type);
                continue;
            }

            // A Width or Height of 0 or less falls back to the notation element's default style
            // size.
            actions.Add(new AddNodeMapCommand
            {
                ActionId = actionId,
                NodeId = aiNode.Id,
                X = aiNode.X,
                Y = aiNode.Y,
                Width = aiNode.Width > 0 ? aiNode.Width : notationElement.Styles.Width,
                Height = aiNode.Height > 0 ? aiNode.Height : notationElement.Styles.Height,
                Type = notationElement.Name,
                Label = aiNode.Text
            });
            createdNodeIds.Add(aiNode.Id);
        }

        foreach (var aiConnector in map.Connectors)
        {
            // Connectors whose ends were skipped or never listed are dropped without a log entry.
            if (!createdNodeIds.Contains(aiConnector.FromNodeId) || !createdNodeIds.Contains(aiConnector.ToNodeId))
                continue;

            actions.Add(new AddConnectorMapCommand
            {
                ActionId = actionId,
                ConnectorId = Guid.NewGuid(),
                FromNodeId = aiConnector.FromNodeId,
                ToNodeId = aiConnector.ToNodeId,
                Type = ConnectionType.Default,
                SourceAnchor = ConnectorAnchors.FromLegacyHandle(0),
                TargetAnchor = ConnectorAnchors.FromLegacyHandle(2),
                Label = aiConnector.Text
            });
        }

        // No batch is sent when nothing survived the filtering.
        if (actions.Count == 0)
            return;

        // All commands carry the same Unix-millisecond server timestamp.
        var serverTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var action in actions)
            action.ServerTimestamp = serverTimestamp;

        await _mapApplicationService.ApplyBatchChangesToDraftAsync(
            user,
            mapId,
            branchId,
            actions,
            ct: cancellationToken);
    }

    private static IEnumerable<AiTreeDto.Item> OrderByDepth(AiTreeDto tree)
    {
        // The lookup keys include null for root items and return an empty sequence for Ids with no
        // children.
        var childrenByParent = tree.Items.ToLookup(item => item.ParentId);
        // Items not reachable from a null-parent item are never yielded, so their maps are never
        // created.
        var queue = new Queue<AiTreeDto.Item>(childrenByParent[null]);

        while (queue.Count > 0)
        {
            var item = queue.Dequeue();
            yield return item;

            foreach (var child in childrenByParent[item.Id])
                queue.Enqueue(child);
        }
    }
}
