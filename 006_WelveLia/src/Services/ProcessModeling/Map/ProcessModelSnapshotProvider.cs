using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.Snapshots;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.ProcessModeling;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels;
using System.Linq.Expressions;

namespace WelveLia.Services.ProcessModeling.Map;

public sealed class ProcessModelSnapshotProvider(
	PSDatabaseContext db,
	IAggregateRepository<MapAggregate> repository,
	IPropertyMaterializerService properties,
	IMapCommentService comments,
	IAccessEvaluationService access) : IProcessModelSnapshotProvider
{
	public async Task<ProcessModelSnapshot> ReadAsync(
		ProcessModelTarget target,
		UserDto user,
		CancellationToken cancellationToken)
	{
		if (!await access.IsResourceAccessible(user, AccessRuleResourceType.Map, AccessRole.Reader,
			target.MapId.ToString(), cancellationToken))
			throw new UnauthorizedAccessException("The selected resource is unavailable.");

		// The cast to int? lets a branch with no published version project a null number instead
		// of failing.
		var branch = await db.Branches.AsNoTracking()
			.Where(x => x.MapId == target.MapId && x.Id == target.BranchId &&
				x.DeletedOn == null && x.Map.DeletedOn == null)
			.Select(x => new { PublishedNumber = (int?)x.PublishedVersion!.PublishedVersionNumber })
			.SingleOrDefaultAsync(cancellationToken)
				?? throw new InvalidOperationException("The selected state is unavailable.");
		// A null requested version skips this check. A branch without a published version has a
		// null number, so any requested number fails here.
		if (target.PublishedVersionNumber is not null &&
			target.PublishedVersionNumber != branch.PublishedNumber)
			throw new InvalidOperationException(
				"The selected version does not belong to the selected branch.");
		var aggregate = await repository.LoadAsync(
			target.MapId, target.BranchId, long.MaxValue, cancellationToken)
				?? throw new InvalidOperationException("The selected state is unavailable.");

		// OfType<Guid> drops the null ids.
		var referenceIds = aggregate.Nodes.SelectMany(node => new Guid?[]
			{ node.NestedMapId, node.ReferencedMapId }).OfType<Guid>().Distinct().ToArray();
		// Skips the access call when no node links to another map.
		var readableLinks = referenceIds.Length == 0
			? new HashSet<Guid>()
			: (await access.FilterReadableResources<Guid>(user, AccessRuleResourceType.Map,
				referenceIds.Select(id => id.ToString()),
				false, cancellationToken)).ToHashSet();
		// A node is restricted when either its nested or its referenced map is unreadable, even if
		// the other one is readable. Nodes with no links are never restricted.
		bool restricted(NodeState node)
			=> (node.NestedMapId is { } nested && !readableLinks.Contains(nested))
				|| (node.ReferencedMapId is { } referenced && !readableLinks.Contains(referenced));
		var restrictedNodes = aggregate.Nodes.Where(restricted)
			.Select(node => node.NodeId).ToHashSet();
		var values = await properties.GetSnapshotPropertiesAsync(
			aggregate, branch.PublishedNumber, user, restrictedNodes, cancellationToken);
		var allComments = await comments.GetCommentsAsync(
			target.MapId, target.BranchId, cancellationToken);
		var elementIds = aggregate.Nodes.Select(node => node.NodeId)
			.Concat(aggregate.Connectors.Select(connector => connector.ConnectorId))
				.ToHashSet();
		// Comments are never dropped. Only their element links are trimmed to ids present in this
		// aggregate, so a comment can end up with none.
		var mapped = FlattenComments(allComments).Select(comment => new ProcessModelComment(
			comment.Id, comment.ParentCommentId, comment.Text, comment.IsResolved,
			comment.LinkedElements.Where(element => elementIds.Contains(element.ElementId))
				.Select(element => element.ElementId).ToArray())).ToArray();
		return new ProcessModelSnapshot(aggregate.Id, target.BranchId, aggregate.Version,
			branch.PublishedNumber, aggregate.Title, aggregate.Notation, aggregate.Level,
			aggregate.Nodes.Select(node =>
			{
				var hidden = restricted(node);
				// Hidden nodes keep their id, type, group and markers but lose their label and
				// properties. Each link is kept or dropped on its own readability.
				return new ProcessModelNode(node.NodeId,
					node.Type, hidden ? null : node.Label,
					node.GroupId, WelveLia.Shared.Constants.NotationElements.BpmnElements.BoundaryNodes.ContainsKey(
						node.Type),
					(node.Markers ?? []).Select(marker => marker.ToString()).ToArray(),
					node.NestedMapId is { } nested && readableLinks.Contains(nested)
						? nested : null, node.ReferencedMapId is { } referenced && readableLinks.Contains(referenced)
						? referenced : null, hidden
							? []
							: values.GetValueOrDefault(node.NodeId, []));
			}).ToArray(),
			aggregate.Connectors.Select(connector => new ProcessModelConnector(connector.ConnectorId,
				connector.FromNodeId, connector.ToNodeId, connector.Type.ToString(),
				connector.Label, (connector.Markers
					?? new List<ConnectorMarkerType>()).Select(marker => marker.ToString()).ToArray(),
				values.GetValueOrDefault(connector.ConnectorId, []))).ToArray(), mapped);
	}

	/// <summary>
	/// Depth-first order with each parent before its replies. Recursion depth follows reply
	/// nesting.
	/// </summary>
	private static IEnumerable<MapCommentViewModel> FlattenComments(
		IEnumerable<MapCommentViewModel> comments)
	{
		foreach (var comment in comments)
		{
			yield return comment;
			foreach (var nested in FlattenComments(comment.Replies))
				yield return nested;
		}
	}
}
