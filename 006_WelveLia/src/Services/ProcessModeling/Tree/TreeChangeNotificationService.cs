using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Tree;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Tree;

/// <summary>
/// Implementation of tree change notification service.
/// Sends granular SignalR notifications that only reach users with access to the changed resource.
/// </summary>
public class TreeChangeNotificationService : ITreeChangeNotificationService
{
	private readonly IAccessEvaluationService _accessEvaluationService;
	private readonly ISignalRNotificationService _signalRNotificationService;
	private readonly PSDatabaseContext _dbContext;
	private readonly ILogger<TreeChangeNotificationService> _logger;

	public TreeChangeNotificationService(
		IAccessEvaluationService accessEvaluationService,
		ISignalRNotificationService signalRNotificationService,
		PSDatabaseContext dbContext,
		ILogger<TreeChangeNotificationService> logger)
	{
		_accessEvaluationService = accessEvaluationService;
		_signalRNotificationService = signalRNotificationService;
		_dbContext = dbContext;
		_logger = logger;
	}

	public async Task NotifyMapAddedAsync(Guid mapId, Guid? parentMapId, TreeType treeType, CancellationToken ct = default)
	{
		// A map absent from AnalyticHierarchies produces only a warning and no notification.
		var mapInfo = await GetMapInfoAsync(mapId, ct);
		if (mapInfo == null)
		{
			_logger.LogWarning("Cannot send tree notification: map {MapId} not found", mapId);
			return;
		}

		await SendNotificationToAccessibleUsersAsync(
			mapId,
			parentMapId,
			treeType,
			TreeChangeType.Added,
			mapInfo,
			ct);
	}

	public async Task NotifyMapRemovedAsync(Guid mapId, Guid? parentMapId, TreeType treeType, CancellationToken ct = default)
	{
		// The map is not looked up, so every node-data field in the removal payload is null.
		// Recipients are still resolved from access to mapId.
		await SendNotificationToAccessibleUsersAsync(
			mapId,
			parentMapId,
			treeType,
			TreeChangeType.Removed,
			mapInfo: null,
			ct);
	}

	public async Task NotifyMapMovedAsync(Guid mapId, Guid? oldParentMapId, Guid? newParentMapId, TreeType treeType, CancellationToken ct = default)
	{
		var mapInfo = await GetMapInfoAsync(mapId, ct);
		if (mapInfo == null)
		{
			_logger.LogWarning("Cannot send tree notification: map {MapId} not found", mapId);
			return;
		}

		// The new parent goes in ParentMapId and the old one in OldParentMapId, so clients can
		// detach and re-attach the node.
		await SendNotificationToAccessibleUsersAsync(
			mapId,
			newParentMapId,
			treeType,
			TreeChangeType.Moved,
			mapInfo,
			oldParentMapId: oldParentMapId,
			ct: ct);
	}

	public async Task NotifyMapRenamedAsync(Guid mapId, string? newTitle, string? newIdentifier, CancellationToken ct = default)
	{
		var mapInfo = await GetMapInfoAsync(mapId, ct);
		if (mapInfo == null)
		{
			_logger.LogWarning("Cannot send tree notification: map {MapId} not found", mapId);
			return;
		}

		// Use the provided values or fall back to fetched ones
		var updatedMapInfo = mapInfo with
		{
			Title = newTitle ?? mapInfo.Title,
			Identifier = newIdentifier ?? mapInfo.Identifier
		};

		// Rename, status and level changes are always sent as Process-tree events, with the parent
		// read from the hierarchy path.
		await SendNotificationToAccessibleUsersAsync(
			mapId,
			mapInfo.ParentMapId,
			TreeType.ProcessTree,
			TreeChangeType.Renamed,
			updatedMapInfo,
			ct);
	}

	public async Task NotifyStatusChangedAsync(Guid mapId, ApprovalState newStatus, CancellationToken ct = default)
	{
		// Get map info to find the parent for proper sidebar navigation
		var mapInfo = await GetMapInfoAsync(mapId, ct);
		if (mapInfo == null)
		{
			_logger.LogWarning("Cannot send tree status notification: map {MapId} not found", mapId);
			return;
		}

		// Use the fetched map info with updated Status
		var updatedMapInfo = mapInfo with { Status = newStatus };

		await SendNotificationToAccessibleUsersAsync(
			mapId,
			mapInfo.ParentMapId,
			TreeType.ProcessTree,
			TreeChangeType.StatusChanged,
			updatedMapInfo,
			ct);

		_logger.LogDebug("Sent status change notification for map {MapId}, new status: {Status}", mapId, newStatus);
	}

	public async Task NotifyMapLevelChangedAsync(Guid mapId, byte oldLevel, byte newLevel, CancellationToken ct = default)
	{
		// Fetch map info (ParentMapId is still accurate since LevelChanged doesn't move the node)
		var mapInfo = await GetMapInfoAsync(mapId, ct);
		if (mapInfo == null)
		{
			_logger.LogWarning("Cannot send tree level-change notification: map {MapId} not found", mapId);
			return;
		}

		// Use the new level from the event
		await SendNotificationToAccessibleUsersAsync(
			mapId,
			mapInfo.ParentMapId,
			TreeType.ProcessTree,
			TreeChangeType.LevelChanged,
			mapInfo with { Level = newLevel },
			ct);

		// oldLevel is used only for logging; the payload carries just the new level.
		_logger.LogDebug("Sent level change notification for map {MapId}: {Old} -> {New}", mapId, oldLevel, newLevel);
	}

	/// <summary>
	/// Sends notification to users who have access to the specified map.
	/// </summary>
	private async Task SendNotificationToAccessibleUsersAsync(
		Guid mapId,
		Guid? parentMapId,
		TreeType treeType,
		TreeChangeType changeType,
		MapInfoDto? mapInfo,
		CancellationToken ct,
		Guid? oldParentMapId = null)
	{
		// Get users with at least Reader access to this map
		var userIds = await _accessEvaluationService.GetAccessibleUsersIds(
			AccessRuleResourceType.Map,
			mapId.ToString(),
			AccessRole.Reader,
			ct);

		// Also get users with Editor or higher access
		var editorAndHigherUserIds = await _accessEvaluationService.GetAccessibleUsersIds(
			AccessRuleResourceType.Map,
			mapId.ToString(),
			AccessRole.Editor,
			ct);

		// No users have access, so there is nobody to notify
		if (userIds.Count == 0 && editorAndHigherUserIds.Count == 0)
		{
			_logger.LogDebug("No users to notify for tree change {ChangeType} on map {MapId}", changeType, mapId);
			return;
		}

		// GetEventName throws for any TreeChangeType it does not map. It runs only after the
		// access lookup finds someone, so an unmapped type fails only when there are recipients.
		var eventName = GetEventName(changeType);

		// Separate users into readers only vs editors
		var readerUserIdsList = userIds.Except(editorAndHigherUserIds).ToList();
		// A user in both lists receives only the editor payload, because the reader list excludes
		// them. Except also removes duplicates, so each user gets one message.
		var editorUserIdsList = editorAndHigherUserIds;

		// Send to reader-only users with limited capabilities
		if (readerUserIdsList.Count > 0)
		{
			var baseReaderPayload = CreatePayload(
				mapId,
				parentMapId,
				treeType,
				changeType,
				AccessRole.Reader,
				mapInfo,
				oldParentMapId);

			// Readers and editors get separate sends with different payloads, readers first.
			await _signalRNotificationService.SendToUsersAsync(readerUserIdsList, eventName, baseReaderPayload, ct);
		}

		// Send to editor+ users with full capabilities
		if (editorUserIdsList.Count > 0)
		{
			var editorPayload = CreatePayload(
				mapId,
				parentMapId,
				treeType,
				changeType,
				AccessRole.Editor,
				mapInfo,
				oldParentMapId);

			await _signalRNotificationService.SendToUsersAsync(editorUserIdsList, eventName, editorPayload, ct);
		}

		_logger.LogDebug(
			"Sent tree notification {ChangeType} for map {MapId} to {ReaderCount} readers and {EditorCount} editors",
			changeType, mapId, readerUserIdsList.Count, editorUserIdsList.Count);
	}

	/// <summary>
	/// Gets the SignalR event name for the change type.
	/// </summary>
	private static string GetEventName(TreeChangeType changeType) => changeType switch
	{
		TreeChangeType.Added => "onTreeNodeAddedEvent",
		TreeChangeType.Removed => "onTreeNodeRemovedEvent",
		TreeChangeType.Moved => "onTreeNodeMovedEvent",
		TreeChangeType.Renamed => "onTreeNodeRenamedEvent",
		TreeChangeType.StatusChanged => "onTreeNodeStatusChangedEvent",
		TreeChangeType.LevelChanged => "onTreeNodeLevelChangedEvent",
		_ => throw new ArgumentOutOfRangeException(nameof(changeType))
	};

	/// <summary>
	/// Creates the notification payload with role-specific permissions.
	/// </summary>
	private static TreeNodeChangePayload CreatePayload(
		Guid mapId,
		Guid? parentMapId,
		TreeType treeType,
		TreeChangeType changeType,
		AccessRole userRole,
		MapInfoDto? mapInfo,
		Guid? oldParentMapId = null)
	{
		// Capability flags come from the single role passed in (Reader or Editor), not each
		// recipient's exact role, so every editor-or-higher user gets the same flags. The result
		// depends on how the AccessRole values are laid out as bits.
		return new TreeNodeChangePayload
		{
			MapId = mapId,
			ParentMapId = parentMapId,
			TreeType = treeType,
			ChangeType = changeType,
			UserRole = userRole,

			// Node data
			Title = mapInfo?.Title,
			Level = mapInfo?.Level,
			Notation = mapInfo?.Notation,
			Identifier = mapInfo?.Identifier,
			Status = mapInfo?.Status,
			ProcessNumber = mapInfo?.ProcessNumber,
			CreatedOn = mapInfo?.CreatedOn,

			// For Moved type - track old parent
			OldParentMapId = oldParentMapId,

			// Capability flags for this user
			IsAllowToNavigate = userRole.HasFlag(AccessRole.Reader),
			IsAllowToRemove = userRole.HasFlag(AccessRole.FullAccess),
			IsAllowToEdit = userRole.HasFlag(AccessRole.Editor)
		};
	}

	/// <summary>
	/// Gets map information including parent map ID and project number for the notification.
	/// </summary>
	private async Task<MapInfoDto?> GetMapInfoAsync(Guid mapId, CancellationToken ct)
	{
		// Use AnalyticHierarchy projection view which has ParentMapId directly
		var hierarchy = await _dbContext.AnalyticHierarchies
			.AsNoTracking()
			.Where(h => h.MapId == mapId)
			.FirstOrDefaultAsync(ct);

		if (hierarchy == null)
		{
			return null;
		}

		// Get ParentMapId from the path
		Guid? parentMapId = null;
		if (hierarchy.Path != null)
		{
			var pathGuids = hierarchy.Path
				.SplitIntoGuid()
				.ToList();

			if (pathGuids.Count > 1) // More than just the node itself
			{
				// The parent is the second-to-last element in the path
				var labels = hierarchy.Path.ToString().Split('.').ToList();
				if (labels.Count > 1)
				{
					// For path "a.b.c" the parent is "b". A single-label path leaves ParentMapId
					// null.
					var parentLabel = labels[^2]; // Second to last
					parentMapId = parentLabel.FromLTreeLabel();
				}
			}
		}

		// Compute the project number on-demand from ancestor Identifiers
		var computedProjectNumber = await ComputeProcessNumberForNodeAsync(hierarchy.Path, hierarchy.Level, ct);

		return new MapInfoDto
		{
			MapId = hierarchy.MapId,
			ParentMapId = parentMapId,
			Title = hierarchy.Title,
			Level = hierarchy.Level,
			Notation = hierarchy.Notation,
			Identifier = hierarchy.Identifier,
			Status = hierarchy.Status,
			ProcessNumber = computedProjectNumber,
			CreatedOn = hierarchy.CreatedOn
		};
	}

	/// <summary>
	/// Computes process number for a node by calculating position among siblings.
	/// </summary>
	private async Task<string> ComputeProcessNumberForNodeAsync(
		LTree? path,
		byte level,
		CancellationToken ct)
	{
		// Root nodes don't have a project number
		if (level == 1 || !path.HasValue)
		{
			return string.Empty;
		}

		var pathString = path.ToString();
		if (string.IsNullOrEmpty(pathString))
		{
			return string.Empty;
		}

		// Parse path to get ancestor MapIds
		var labels = pathString.Split('.', StringSplitOptions.RemoveEmptyEntries);
		if (labels.Length < 2)
		{
			return string.Empty;
		}

		var pathMapIds = labels.Select(l => l.FromLTreeLabel()).ToList();
		var rootId = pathMapIds[0];

		// Fetch all ancestors in one query
		var ancestorIds = pathMapIds.ToHashSet();
		var ancestorsList = await _dbContext.AnalyticHierarchies
			.AsNoTracking()
			.Where(h => ancestorIds.Contains(h.MapId))
			.ToListAsync(ct);
		// ToDictionary throws if the view returns two rows with the same MapId.
		var ancestorByMapId = ancestorsList.ToDictionary(h => h.MapId);

		// Verify root is a Level 1 node
		if (!ancestorByMapId.TryGetValue(rootId, out var rootNode) || rootNode.Level != 1)
		{
			// A path that does not start at a Level 1 node gets no number.
			return string.Empty;
		}

		// Build process number by walking down from root
		var numberParts = new List<string>();

		// The walk starts at index 1, so the root adds no part. Example: a path root.a.b where a
		// has Identifier "2" and b is the second identifier-less child after max Identifier 3
		// gives "2.5".
		for (var i = 1; i < pathMapIds.Count; i++)
		{
			var nodeId = pathMapIds[i];
			if (!ancestorByMapId.TryGetValue(nodeId, out var node))
			{
				// A missing ancestor ends the walk, leaving a partial number.
				break;
			}

			// Use node's Identifier if it has one
			if (!string.IsNullOrEmpty(node.Identifier))
			{
				numberParts.Add(node.Identifier);
				continue;
			}

			// For nodes without Identifier, compute position from actual DB children
			var parentId = pathMapIds[i - 1];
			// The parent is always in the dictionary: the root was checked before the loop, and
			// every earlier node was found or the loop broke.
			var parentPath = ancestorByMapId[parentId].Path;
			var parentLabelCount = parentPath.ToString().Split('.', StringSplitOptions.RemoveEmptyEntries).Length;
			// Direct children have exactly one more path label than the parent. Example: parent
			// "a.b" has 2 labels, so children have NLevel 3. Depth comes from the path, not the
			// Level column.
			var childLevel = parentLabelCount + 1;

			// Query all actual children of the parent from the database
			var actualChildren = await _dbContext.AnalyticHierarchies
				.AsNoTracking()
				.Where(h => h.Path.IsDescendantOf(parentPath) && h.Path.NLevel == childLevel)
				.OrderBy(h => (h.Identifier != null && h.Identifier != "") ? 0 : 1)
				.ThenBy(h => h.CreatedOn)
				.ToListAsync(ct);

			// Find max Identifier among siblings that have one
			var maxParentIdentifier = 0;
			foreach (var child in actualChildren)
			{
				if (!string.IsNullOrEmpty(child.Identifier) && 
				    int.TryParse(child.Identifier, out var idVal))
				{
					maxParentIdentifier = Math.Max(maxParentIdentifier, idVal);
				}
			}

			// Find position among siblings without Identifier
			var normalPosition = 0;
			foreach (var child in actualChildren
				.Where(s => string.IsNullOrEmpty(s.Identifier))
				.OrderBy(s => s.CreatedOn))
			{
				normalPosition++;
				if (child.MapId == nodeId)
				{
					// The number continues after the highest numeric Identifier among siblings.
					// Example: sibling Identifiers "1", "3" and "x" give a max of 3, so the first
					// and second siblings without an Identifier (by CreatedOn) become 4 and 5.
					numberParts.Add((maxParentIdentifier + normalPosition).ToString());
					break;
				}
			}

			// Each successful step adds exactly one part, so after step i there should be i parts.
			// Fewer means this node got no number; stopping keeps the parts aligned with the path
			// and returns the prefix built so far.
			if (numberParts.Count < i)
			{
				// Failed to compute position for this node
				break;
			}
		}

		return numberParts.Count > 0 ? string.Join(".", numberParts) : string.Empty;
	}

	/// <summary>
	/// Internal DTO to hold map information fetched for notifications.
	/// </summary>
	private record MapInfoDto
	{
		public Guid MapId { get; init; }
		public Guid? ParentMapId { get; init; }
		public string Title { get; init; } = string.Empty;
		public byte Level { get; init; }
		public string Notation { get; init; } = string.Empty;
		public string? Identifier { get; init; }
		public ApprovalState Status { get; init; }
		/// <summary>
		/// Root maps get an empty string here, not null; removals send null because no map info is
		/// attached.
		/// </summary>
		public string? ProcessNumber { get; init; } = string.Empty;
		public DateTime CreatedOn { get; init; }
	}
}
