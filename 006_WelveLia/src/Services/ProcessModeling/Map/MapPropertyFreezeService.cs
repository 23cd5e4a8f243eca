using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using System.Text.Json;

namespace WelveLia.Services.ProcessModeling.Map
{
	/// <summary>
	/// Immediately freezes all dynamic catalog, entity and file properties on a snapshot branch map.
	///
	/// The freeze reuses the existing <see cref="IDynamicPropertyActualizer"/> pipeline:
	///   1. Load the snapshot map from ES.
	///   2. Collect all <see cref="NodePropertyState"/>s that carry dynamic property data.
	///   3. Call ActualizeAsync — fetches current document state and populates each node.
	///   4. Detect what changed by comparing final node/property state with pre-freeze snapshot.
	///   5. For each property that changed, emit a new <see cref="PropertyValueUpdatedOnNode"/> event.
	///   6. Append the emitted events to the snapshot's ES stream.
	/// </summary>
	public sealed class MapPropertyFreezeService : IMapPropertyFreezeService
	{

		private readonly IAggregateRepository<MapAggregate> _mapRepository;
		private readonly IDynamicPropertyActualizer _dynamicPropertyActualizer;
		private readonly IEventStore _eventStore;
		private readonly IUnitOfWork _unitOfWork;
		private readonly PSDatabaseContext _db;
		private readonly ILogger<MapPropertyFreezeService> _logger;

		public MapPropertyFreezeService(
			IAggregateRepository<MapAggregate> mapRepository,
			IDynamicPropertyActualizer dynamicPropertyActualizer,
			IEventStore eventStore,
			IUnitOfWork unitOfWork,
			PSDatabaseContext db,
			ILogger<MapPropertyFreezeService> logger)
		{
			_mapRepository = mapRepository;
			_dynamicPropertyActualizer = dynamicPropertyActualizer;
			_eventStore = eventStore;
			_unitOfWork = unitOfWork;
			_db = db;
			_logger = logger;
		}

		/// <inheritdoc/>
		public async Task FreezeAsync(Guid aggregateId, Guid branchId, Guid userId, CancellationToken ct = default)
		{
			// long.MaxValue as the version bound loads every event in the branch stream, so the
			// map reflects its latest state.
			MapAggregate? map = await _mapRepository.LoadAsync(aggregateId, branchId, long.MaxValue, ct);
			// A missing map is logged and skipped rather than thrown, so callers see no error.
			if (map == null)
			{
				_logger.LogWarning(
					"MapAggregate not found for Map {MapId}, Branch {BranchId}. Skipping property freeze.",
					aggregateId, branchId);
				return;
			}

			// Collect all nodes that have at least one property with a dynamic source
			// (catalog rows, org-struct entities, or file entities).
			// Static text properties are excluded automatically — they carry no dynamic data.

			List<NodeState> nodesWithDynamic = map.Nodes
				.Where(n => n.Properties?.Any(p =>
					p.CatalogRowValues?.Count > 0 ||
					p.OrgStructValues?.Count > 0 ||
					p.FileEntities?.Count > 0) == true)
				.ToList();

			if (nodesWithDynamic.Count == 0)
			{
				_logger.LogDebug(
					"No nodes with dynamic properties found for Map {MapId}, Branch {BranchId}. Skipping.",
					aggregateId, branchId);
				return;
			}

			// ── Save snapshot BEFORE calling ActualizeAsync ────────────────
			// ActualizeAsync updates all dynamic values in memory, which makes
			// comparing values after the actualisation impossible

			// Key: (nodeId, propertyId) → snapshot of dynamic values before actualization.
			var snapshots = new Dictionary<(Guid NodeId, Guid PropertyId), (
				List<CatalogPropertyDto>? Catalog,
				List<WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure.OrgStructurePropertyDto>? OrgStruct,
				List<FileEntityViewModel>? File)>();

			// Collect all dynamic properties from dynamic nodes to actualize
			List<NodePropertyState> dynamicProperties = new List<NodePropertyState>();

			foreach (NodeState node in nodesWithDynamic)
			{
				foreach (NodePropertyState prop in node.Properties ?? [])
				{
					if (prop.CatalogRowValues?.Count > 0 ||
						prop.OrgStructValues?.Count > 0 ||
						prop.FileEntities?.Count > 0)
					{
						// The tuple holds the property's own list references, not copies, so a
						// change is only seen afterwards if the property ends up holding a
						// different list.
						snapshots[(node.NodeId, prop.PropertyId)] =
							(prop.CatalogRowValues,
							 prop.OrgStructValues,
							 prop.FileEntities);

						//Add all dynamic property from dynamic node to list for actualization
						dynamicProperties.Add(prop);
					}
				}
			}

			// ActualizeAsync fetches current document content and populates the node/property state.
			// After this call, the map object's state holds the final ("frozen") values.
			await _dynamicPropertyActualizer.ActualizeAsync(dynamicProperties, aggregateId, branchId, ct);

			List<Domain.ProcessModeling.Events.DomainEvent> actualizationEvents = [];

			foreach (NodeState node in nodesWithDynamic)
			{
				foreach (NodePropertyState prop in node.Properties ?? [])
				{
					// Only properties that had dynamic data before actualization are compared. A
					// property that gains values only during actualization emits no event.
					if (!snapshots.TryGetValue((node.NodeId, prop.PropertyId), out var before))
						continue;

					bool catalogChanged = AreCatalogValuesChanged(before.Catalog, prop.CatalogRowValues);
					bool orgChanged = AreOrgStructValuesChanged(before.OrgStruct, prop.OrgStructValues);
					bool filesChanged = AreFileEntitiesChanged(before.File, prop.FileEntities);

					if (catalogChanged || orgChanged || filesChanged)
					{
						_logger.LogDebug(
							"Property {PropertyId} on Node {NodeId} has stale dynamic data. " +
							"CatalogChanged={CatalogChanged}, OrgStructChanged={OrgStructChanged}, FilesChanged={FilesChanged}. " +
							"Emitting freeze event.",
							prop.PropertyId, node.NodeId,
							catalogChanged, orgChanged, filesChanged);

						// The event carries the full current state of the property, not a diff. A
						// null Value is written as an empty string.
						actualizationEvents.Add(new PropertyValueUpdatedOnNode(
							node.NodeId,
							prop.PropertyId,
							prop.Value ?? string.Empty,
							prop.AdditionalValue,
							CatalogPropertyValues.Complete(prop.CatalogRowValues),
							prop.OrgStructValues ?? [],
							prop.FileEntities ?? [])
						{
							AggregateId = aggregateId,
							BranchId = branchId,
							UserId = userId,
							EventId = Guid.NewGuid(),
						});
					}
				}
			}

			// When nothing changed, no transaction is opened and nothing is written.
			if (actualizationEvents.Count == 0)
			{
				_logger.LogInformation(
					"All dynamic properties are up-to-date for Map {MapId}, Branch {BranchId}. No freeze events needed.",
					aggregateId, branchId);
				return;
			}

			// ── Append events to snapshot ES stream ───────────────────────

			long currentVersion = await _eventStore.GetStreamVersionAsync(aggregateId, branchId, ct);
			// If a caller already opened a transaction, this method joins it. It then only saves
			// and leaves commit or rollback to that caller.
			bool ownsTransaction = _db.Database.CurrentTransaction == null;

			try
			{
				if (ownsTransaction)
					await _unitOfWork.BeginTransactionAsync(ct);

				IReadOnlyCollection<Domain.ProcessModeling.Events.DomainEvent> version = await _eventStore.AppendEventsAsync(
					aggregateId,
					branchId,
					actualizationEvents,
					Guid.NewGuid(),
					expectedVersion: currentVersion,
					ct);

				// Queue a projection message for the appended events
				await _unitOfWork.AddProjectionMessage(aggregateId, branchId, version, ct);

				if (ownsTransaction)
					await _unitOfWork.CommitTransactionAsync(ct);
				else
					await _unitOfWork.CommitAsync(ct);
			}
			catch
			{
				if (ownsTransaction)
					await _unitOfWork.RollbackTransactionAsync(CancellationToken.None);
				throw;
			}

			_logger.LogInformation(
				"Wrote {Count} property freeze events to ES for Map {MapId}, Branch {BranchId}.",
				actualizationEvents.Count, aggregateId, branchId);
		}

		// ── Change-detection helpers ───────────────────────────────────

		/// <summary>
		/// Returns <c>true</c> when the before/after catalog row values differ.
		/// </summary>
		private static bool AreCatalogValuesChanged(
			List<CatalogPropertyDto>? before,
			List<CatalogPropertyDto>? after)
		{
			// Null and empty lists count as the same state. Null to empty therefore reports no
			// change.
			bool beforeEmpty = before is null or { Count: 0 };
			bool afterEmpty = after is null or { Count: 0 };

			if (beforeEmpty && afterEmpty) return false;
			if (beforeEmpty != afterEmpty) return true;
			if (before!.Count != after!.Count) return true;

			// Items are compared by position, so reordering counts as a change. For example, [A,
			// B] before and [B, A] after returns true.
			for (int i = 0; i < before.Count; i++)
			{
				CatalogPropertyDto? b = before[i];
				CatalogPropertyDto? a = after[i];

				if (b == null && a == null) continue;
				if (b == null || a == null)
					return true; // Nullity mismatch

				// Compare main field
				if (b.MainFieldValue.Value?.ToString() != a.MainFieldValue.Value?.ToString())
					return true;

				// Compare additional field
				if (b.AdditionFieldValue?.Value?.ToString() != a.AdditionFieldValue?.Value?.ToString())
					return true;
			}

			return false;
		}

		/// <summary>
		/// Returns <c>true</c> when the before/after org-structure values differ.
		/// </summary>
		private static bool AreOrgStructValuesChanged(
			List<WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure.OrgStructurePropertyDto>? before,
			List<WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure.OrgStructurePropertyDto>? after)
		{
			bool beforeEmpty = before is null or { Count: 0 };
			bool afterEmpty = after is null or { Count: 0 };

			if (beforeEmpty && afterEmpty) return false;
			if (beforeEmpty != afterEmpty) return true;
			if (before!.Count != after!.Count) return true;

			for (int i = 0; i < before.Count; i++)
			{
				var b = before[i];
				var a = after[i];

				// Comparison is by position, as in the catalog check, and any differing field ends
				// it early.
				if (b.MainValue != a.MainValue) return true;

				if (!(b.AdditionalValue ?? []).SequenceEqual(a.AdditionalValue ?? []))
					return true;

				// Compare selected entities by JSON for simplicity
				string bJson = System.Text.Json.JsonSerializer.Serialize(b.SelectedEntity);
				string aJson = System.Text.Json.JsonSerializer.Serialize(a.SelectedEntity);
				if (bJson != aJson) return true;
			}

			return false;
		}

		/// <summary>
		/// Returns <c>true</c> when the before/after file entity lists differ.
		/// Compares file ID, name, extension and alias.
		/// </summary>
		private static bool AreFileEntitiesChanged(
			List<FileEntityViewModel>? before,
			List<FileEntityViewModel>? after)
		{
			bool beforeEmpty = before is null or { Count: 0 };
			bool afterEmpty = after is null or { Count: 0 };

			if (beforeEmpty && afterEmpty) return false;
			if (beforeEmpty != afterEmpty) return true;
			if (before!.Count != after!.Count) return true;

			// Compare by ID and key fields
			for (int i = 0; i < before.Count; i++)
			{
				var b = before[i];
				var a = after[i];

				// Only these four fields are compared. A change in any other field of a file
				// entity emits no event.
				if (b.Id != a.Id || b.Name != a.Name ||
					b.Extension != a.Extension || b.Alias != a.Alias)
					return true;
			}

			return false;
		}
	}
}
