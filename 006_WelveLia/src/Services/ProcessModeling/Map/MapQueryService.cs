/*
 * Answers read-only questions about maps, their branches, published versions and notation
 * metadata, mostly through no-tracking EF Core queries. Property, canvas, branch and access
 * questions are handed to injected services. Node and connector property reads first look up the
 * branch's tree type, and on a product tree they pin the read to the newest published version
 * built from that branch. Link candidates are narrowed by level, notation and existing hierarchy
 * edges, then by the user's Editor access. Level-change warnings combine a check for children that
 * would become invalid with a list of canvas element types the new level no longer offers.
 */
using WelveLia.Extensions;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Infrastructure.EventSourcing.Versioning;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Map;

namespace WelveLia.Services.ProcessModeling.Map
{
	public sealed class MapQueryService : IMapQueryService
	{
		/// <summary>
		/// Collaborators are assigned once in the constructor and never reassigned, so the service
		/// keeps no per-call state.
		/// </summary>
		private PSDatabaseContext _dbContext;
		private IPropertyMaterializerService _propertyMaterializerService;
		private IBranchResolverService _branchResolverService;
		private IMapCanvasQueryService _canvasQueryService;
		private IAccessEvaluationService _accessEvaluationService;

		public MapQueryService(
			PSDatabaseContext dbContext,
			IPublishedVersionRepository publishedVersionRepository,
			IPropertyMaterializerService propertyMaterializerService,
			IBranchResolverService branchResolverService,
			IMapCanvasQueryService canvasQueryService,
			IAccessEvaluationService accessEvaluationService,
			ILogger<MapQueryService> logger)
		{
			this._dbContext = dbContext;
			this._propertyMaterializerService = propertyMaterializerService;
			this._branchResolverService = branchResolverService;
			this._canvasQueryService = canvasQueryService;
			this._accessEvaluationService = accessEvaluationService;
		}

		public async Task<MapLiteDto?> GetMapLiteAsync(Guid mapId, CancellationToken ct)
		{
			// A soft-deleted map (DeletedOn set) counts as missing, so the method returns null
			// rather than a DTO.
			var map = await _dbContext.Maps
				.AsNoTracking()
				.FirstOrDefaultAsync(m => m.Id == mapId && m.DeletedOn == null, ct);

			if (map == null)
				return null;

			// When the map has no analytic hierarchy row, Identifier falls back to the default
			// value instead of failing.
			var identifier = await _dbContext.AnalyticHierarchies
				.AsNoTracking()
				.Where(ah => ah.MapId == mapId)
				.Select(ah => ah.Identifier)
				.FirstOrDefaultAsync(ct);

			return new MapLiteDto
			{
				Id = map.Id,
				Title = map.Title ?? string.Empty,
				Notation = map.Notation.ToLower(),
				Level = map.Level,
				NotationVariant = map.NotationVariant,
				Identifier = identifier
			};
		}

		public async Task<List<BranchVersionDto>> GetVersionsAsync(Guid mapId, CancellationToken ct)
		{
			// The projection runs in SQL. Drafts (no published version) get a null VersionNumber
			// and false for all three flags.
			var versions = await _dbContext.Branches
				.AsNoTracking()
				.Include(b => b.PublishedVersion)
				.Where(b => b.MapId == mapId && b.DeletedOn == null)
				.Select(b => new BranchVersionDto
				{
					BranchId = b.Id,
					CreatedAt = b.CreatedAt,

					VersionNumber = b.PublishedVersion != null ? b.PublishedVersion.PublishedVersionNumber : null,
					IsPublished = b.PublishedVersion != null,
					IsApproved = b.PublishedVersion != null && b.PublishedVersion.IsApproved,
					WasPublished = b.PublishedVersion != null && b.PublishedVersion.PublishedAt != null
				})
				.ToListAsync(ct);

			// Drafts come first, newest first, followed by published branches by descending
			// version number. For example, drafts created Monday and Tuesday plus versions 1 and 3
			// give [Tuesday draft, Monday draft, v3, v1].
			return [..versions
				.Where(b => !b.IsPublished)
				.OrderByDescending(b => b.CreatedAt),

				.. versions
					.Where(b => b.IsPublished)
					.OrderByDescending(b => b.VersionNumber)];
		}

		public async Task<List<DraftBranchDto>> GetDraftBranchesAsync(Guid mapId, CancellationToken ct)
		{
			// A draft here means a non-deleted branch with no published version. Sorting happens
			// in the database.
			var drafts = await _dbContext.Branches
				.AsNoTracking()
				.Where(b => b.MapId == mapId
						 && b.DeletedOn == null
						 && b.PublishedVersion == null)
				.OrderByDescending(b => b.CreatedAt)
				.Select(b => new DraftBranchDto
				{
					BranchId = b.Id,
					CreatedAt = b.CreatedAt
				})
				.ToListAsync(ct);

			return drafts;
		}

		public async Task<NodePropertiesViewModel?> GetNodePropertiesAsync(
			Guid mapId,
			Guid nodeId,
			Guid branchId,
			UserDto user,
			CancellationToken ct)
		{
			var treeType = await _dbContext.GetTreeTypeByBranchAsync(mapId, branchId, ct);
			int? versionNumber = null;
			// On a product (released) tree the newest published version sourced from this branch is used. If
			// none exists, null is returned rather than reading the branch. For other tree types
			// versionNumber stays null.
			if (treeType == TreeType.Product)
			{
				var pv = await _dbContext.PublishedVersions
					.AsNoTracking()
					.Where(p => p.MapId == mapId && p.SourceBranchId == branchId)
					.OrderByDescending(p => p.PublishedVersionNumber)
					.FirstOrDefaultAsync(ct);
				if (pv is null)
				{
					return null;
				}
				versionNumber = pv.PublishedVersionNumber;
			}

			return await _propertyMaterializerService.GetNodePropertiesAsync(
				mapId,
				nodeId,
				branchId,
				user,
				versionNumber,
				ct);
		}

		public async Task<List<ConnectorPropertyState>?> GetConnectorPropertiesAsync(
			Guid mapId,
			Guid connectorId,
			Guid branchId,
			CancellationToken ct)
		{
			// Resolves the version the same way as the node properties method, but passes no user
			// to the materializer.
			var treeType = await _dbContext.GetTreeTypeByBranchAsync(mapId, branchId, ct);
			int? versionNumber = null;
			if (treeType == TreeType.Product)
			{
				var pv = await _dbContext.PublishedVersions
					.AsNoTracking()
					.Where(p => p.MapId == mapId && p.SourceBranchId == branchId)
					.OrderByDescending(p => p.PublishedVersionNumber)
					.FirstOrDefaultAsync(ct);
				if (pv is null)
				{
					return null;
				}
				versionNumber = pv.PublishedVersionNumber;
			}

			return await _propertyMaterializerService.GetConnectorPropertiesAsync(
				mapId,
				connectorId,
				branchId,
				versionNumber,
				ct);
		}

		public async Task<List<PropertyTemplateSnapshot>?> GetPublishedPropertyTemplatesAsync(
			Guid mapId,
			int versionNumber,
			CancellationToken ct)
		{
			// The row is fetched only to test that it exists. An unknown map and version pair
			// returns null before any snapshot work.
			var versionExists = await _dbContext.PublishedVersions
				.AsNoTracking()
				.FirstOrDefaultAsync(pv => pv.MapId == mapId
										&& pv.PublishedVersionNumber == versionNumber, ct);

			if (versionExists is null)
			{
				return null;
			}

			var snapshots = await _propertyMaterializerService.GetPropertyTemplateSnapshotsAsync(
				mapId, versionNumber, ct);

			// A version with zero snapshots also returns null, so callers get the same result as
			// for a missing version.
			return snapshots.Count == 0 ? null : snapshots;
		}

		public async Task<IReadOnlyCollection<AvailableMapDto>> GetAvailableMapsForLinkingAsync(
			Guid mapId,
			UserDto user,
			bool includeLevelMismatch,
			CancellationToken ct)
		{
			var map = await _dbContext.Maps
				.AsNoTracking()
				.FirstOrDefaultAsync(candidate => candidate.Id == mapId && candidate.DeletedOn == null, ct)
				?? throw new NotFoundException("Map not found");

			// The level one below this map. Because of the byte cast, a map at level 255 would
			// give 0.
			var targetLevel = (byte)(map.Level + 1);

			// Collects every child map already attached anywhere by a live edge whose child sits
			// exactly one level below its parent. Those maps are excluded as candidates.
			var linkedMapIds = await _dbContext.MapLinkEdges
				.AsNoTracking()
				.Where(edge => !edge.IsDeleted)
				.Join(_dbContext.Maps.AsNoTracking(), edge => edge.ParentMapId, parent => parent.Id,
					(edge, parent) => new { Edge = edge, Parent = parent })
				.Join(_dbContext.Maps.AsNoTracking(), link => link.Edge.ChildMapId, child => child.Id,
					(link, child) => new { link.Edge, link.Parent, Child = child })
				.Where(link => link.Child.Level == link.Parent.Level + 1)
				.Select(link => link.Edge.ChildMapId)
				.Distinct()
				.ToListAsync(ct);

			// Candidates are non-deleted maps other than this one that are not already a
			// level-adjacent child. The id list becomes an SQL IN filter.
			var query = _dbContext.AnalyticHierarchies
				.AsNoTracking()
				.Where(hierarchy => hierarchy.Map.DeletedOn == null)
				.Where(hierarchy => hierarchy.MapId != mapId)
				.Where(hierarchy => !linkedMapIds.Contains(hierarchy.MapId));

			// This compares against the stored notation as is, so only a lowercase "c4" takes this
			// branch.
			if (map.Notation == "c4")
			{
				// When no child variant is defined, the variant filter further down is skipped.
				var childVariant = WelveLia.Shared.Constants.NotationElements.C4Elements.GetChildVariant(map.NotationVariant ?? string.Empty);
				var c4NotationActive = await _dbContext.Notations
					.AsNoTracking()
					.AnyAsync(notation => notation.Name.ToLower() == "c4"
						&& notation.LevelSettings.Any(levelSetting => levelSetting.LevelNumber == targetLevel), ct);

				// If the C4 notation has no level setting for the target level, nothing can be
				// linked, whatever includeLevelMismatch says.
				if (!c4NotationActive)
					return [];

				query = query.Where(hierarchy => hierarchy.Notation == "c4");

				// With includeLevelMismatch set, C4 maps at any level stay in the list.
				if (!includeLevelMismatch)
					query = query.Where(hierarchy => hierarchy.Level == targetLevel);

				if (childVariant is not null)
					query = query.Where(hierarchy => hierarchy.NotationVariant == childVariant);
			}
			else if (includeLevelMismatch)
			{
				// For non-C4 maps, a mismatch is allowed only for candidates whose notation,
				// compared case-insensitively, is active at the target level.
				var notationsActiveOnTarget = await _dbContext.Notations
					.AsNoTracking()
					.Where(notation => notation.LevelSettings.Any(levelSetting => levelSetting.LevelNumber == targetLevel))
					.Select(notation => notation.Name.ToLower())
					.ToListAsync(ct);

				query = query.Where(hierarchy => notationsActiveOnTarget.Contains(hierarchy.Notation.ToLower()));
			}
			else
			{
				// By default only maps at exactly the target level are kept, of any notation.
				query = query.Where(hierarchy => hierarchy.Level == targetLevel);
			}

			// LevelMatches flags the exact fit. For a level-2 map the target is 3, so a level-3
			// candidate gets true and a level-5 candidate gets false.
			var availableMaps = await query
				.OrderBy(hierarchy => hierarchy.Title)
				.Select(hierarchy => new AvailableMapDto
				{
					MapId = hierarchy.MapId,
					Title = hierarchy.Title,
					Level = hierarchy.Level,
					Notation = hierarchy.Notation,
					Identifier = hierarchy.Identifier,
					LevelMatches = hierarchy.Level == targetLevel
				})
				.ToListAsync(ct);

			// Access is evaluated on the main tree for all candidate ids in one call, keyed by the
			// id's string form.
			var availableHierarchyAccesses = await _accessEvaluationService.GetOperationsOnHierarchicalResources(
				user,
				[..availableMaps.Select(candidate => candidate.MapId.ToString())],
				TreeType.Main,
				ct);
			// Candidates missing from the access map are dropped. HasFlag lets any role
			// combination that includes Editor pass.
			return availableMaps
				.Where(candidate => availableHierarchyAccesses.TryGetValue(candidate.MapId.ToString(), out var role)
					&& role.HasFlag(AccessRole.Editor))
				.ToArray();
		}

		public async Task<MapLevelChangeWarningDto> GetLevelChangeWarningAsync(
			Guid mapId,
			byte targetLevel,
			UserDto user,
			CancellationToken ct)
		{
			// The canvas of the resolved branch supplies the node types actually in use.
			var branchId = await _branchResolverService.ResolveBranchAsync(mapId, ct);
			if (branchId is null)
				throw new NotFoundException("No branches found for the specified map.");

			var mapDto = await _canvasQueryService.GetCanvasAsync(mapId, branchId.Value, user, ct)
				?? throw new NotFoundException("Map canvas data not found.");

			// Empty types are removed and duplicates are removed case-sensitively. The overload
			// below compares them case-insensitively.
			var canvasNodeTypes = mapDto.Nodes
				.Select(node => node.Type)
				.Where(type => !string.IsNullOrEmpty(type))
				.Distinct()
				.ToArray();

			var warningDto = await GetLevelChangeWarningAsync(mapId, targetLevel, canvasNodeTypes, ct);
			return warningDto;
		}

		public async Task<MapLevelChangeWarningDto> GetLevelChangeWarningAsync(
			Guid mapId,
			byte targetLevel,
			IReadOnlyCollection<string> canvasNodeTypes,
			CancellationToken ct)
		{
			// Unlike GetMapLiteAsync, a missing or soft-deleted map throws here instead of
			// returning null.
			var map = await _dbContext.Maps
				.AsNoTracking()
				.FirstOrDefaultAsync(candidate => candidate.Id == mapId && candidate.DeletedOn == null, ct);

			if (map == null)
			{
				throw new NotFoundException("Map not found");
			}

			// Both checks use the stored notation and level. They are awaited in turn because a
			// single DbContext does not allow parallel operations.
			var willDetach = await ComputeWillDetachChildrenAsync(
				mapId,
				map.Notation,
				map.Level,
				targetLevel,
				ct);

			var unavailableElements = await ComputeUnavailableElementTypesAsync(
				map.Notation,
				map.Level,
				targetLevel,
				canvasNodeTypes,
				ct);

			var warningDto = new MapLevelChangeWarningDto
			{
				UnavailableElementTypes = unavailableElements,
				WillDetachChildrenFromTree = willDetach
			};

			return warningDto;
		}

		private async Task<bool> ComputeWillDetachChildrenAsync(
			Guid mapId,
			string notation,
			byte currentLevel,
			byte targetLevel,
			CancellationToken ct)
		{
			// Levels of non-deleted child maps reached through live edges from this map. With no
			// children, the result is false.
			var linkedMapLevels = await _dbContext.MapLinkEdges
				.AsNoTracking()
				.Where(edge => edge.ParentMapId == mapId && !edge.IsDeleted)
				.Join(_dbContext.Maps.AsNoTracking().Where(child => child.DeletedOn == null), edge => edge.ChildMapId, child => child.Id,
					(edge, child) => child.Level)
				.ToListAsync(ct);

			// A child counts only if it is valid under the current level and invalid under the
			// target level. A child that is already invalid today does not trigger the warning.
			var willDetach = linkedMapLevels.Any(childLevel =>
				MapHierarchyRules.IsValidChildLevel(notation, currentLevel, childLevel) &&
				!MapHierarchyRules.IsValidChildLevel(notation, targetLevel, childLevel));
			return willDetach;
		}

		private async Task<IReadOnlyList<UnavailableElementTypeDto>> ComputeUnavailableElementTypesAsync(
			string notation,
			byte currentLevel,
			byte targetLevel,
			IReadOnlyCollection<string> canvasNodeTypes,
			CancellationToken ct)
		{
			// Keeping the same level removes no element types, so the database is not queried.
			if (targetLevel == currentLevel)
				return Array.Empty<UnavailableElementTypeDto>();

			// Case-insensitive set, so a canvas type "Actor" matches an element named "actor".
			var presentTypes = canvasNodeTypes
				.Where(type => !string.IsNullOrEmpty(type))
				.ToHashSet(StringComparer.OrdinalIgnoreCase);

			if (presentTypes.Count == 0)
				return Array.Empty<UnavailableElementTypeDto>();

			// Loads the active elements of the map's notation, matched case-insensitively,
			// together with the levels each element is configured for.
			var elementRows = await _dbContext.NotationElements
				.AsNoTracking()
				.Where(element => element.IsActive
					&& element.Notation.Name.ToLower() == notation.ToLower())
				.Select(element => new
				{
					element.Name,
					element.DisplayName,
					LevelNumbers = element.LevelSettings.Select(levelSetting => levelSetting.LevelNumber).ToList()
				})
				.ToListAsync(ct);

			// An element is reported if it is on the canvas, offered at the current level and not
			// offered at the target. With levels {1,2}, moving from 2 to 3 reports it, while
			// levels {2,3} keep it.
			var unavailableElements = elementRows
				.Where(element => presentTypes.Contains(element.Name))
				.Where(element => element.LevelNumbers.Contains(currentLevel)
					&& !element.LevelNumbers.Contains(targetLevel))
				.Select(element => new UnavailableElementTypeDto
				{
					Type = element.Name,
					DisplayName = string.IsNullOrEmpty(element.DisplayName) ? element.Name : element.DisplayName
				})
				.ToList();

			return unavailableElements;
		}

		public async Task<LinkedMapInfoDto?> GetLinkedMapInfoAsync(
			Guid linkedMapId,
			CancellationToken ct)
		{
			// A soft-deleted linked map yields null.
			var info = await _dbContext.AnalyticHierarchies
				.AsNoTracking()
				.Where(ah => ah.MapId == linkedMapId && ah.Map.DeletedOn == null)
				.Select(ah => new LinkedMapInfoDto
				{
					MapId = ah.MapId,
					Title = ah.Title,
					Level = ah.Level,
					Notation = ah.Notation,
					NotationVariant = ah.Map.NotationVariant
				})
				.FirstOrDefaultAsync(ct);

			if (info is null) return null;

			var branchId = await _branchResolverService.ResolveBranchAsync(linkedMapId, ct);

			// The record copy adds the branch only when one resolves. Otherwise BranchId keeps its
			// default.
			return branchId is null ? info : info with { BranchId = branchId.Value };
		}

		public async Task<List<CanvasPropertyValueDto>?> GetCanvasPropertyValuesAsync(
			Guid mapId,
			Guid branchId,
			int propertyTemplateId,
			CancellationToken ct)
		{
			// Without a projection for this map and branch, null is returned and no property
			// values are materialized.
			var projection = await _dbContext.MapProjections
				.GetByMapAndBranchAsync(mapId, branchId, ct);

			if (projection == null) return null;

			// The projection's nodes and connectors are passed so values are computed against the
			// current canvas shape.
			var values = await _propertyMaterializerService.GetCanvasPropertyValuesAsync(
				mapId, branchId, projection.Nodes, projection.Connectors,
				propertyTemplateId, ct);

			// Only the values of the returned collection are kept, in its enumeration order.
			return [.. values.Values];
		}
	}
}
