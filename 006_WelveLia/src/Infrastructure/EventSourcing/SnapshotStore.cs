/*
 * Reads and stages event-sourcing snapshots through the EF Core context, keyed by aggregate,
 * branch and version. GetLatestSnapshotAsync returns the newest snapshot at or below a given
 * version, so a caller can start from it instead of from nothing. SaveSnapshotAsync only adds the
 * row to the shared context and leaves the commit to the code that owns the unit of work. The two
 * private mappers copy the same six fields between the domain Snapshot and the stored
 * SnapshotEntity, so a new field must be added to both.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Stores;

namespace WelveLia.Infrastructure.EventSourcing
{
    /// <summary>
    /// EF Core implementation of ISnapshotStore
    /// </summary>
    public class SnapshotStore : ISnapshotStore
    {
        /// <summary>
        /// Injected context shared with the caller. Snapshots staged here are written only when
        /// that same context's SaveChangesAsync runs.
        /// </summary>
        private readonly PSDatabaseContext _dbContext;
        private readonly ILogger<SnapshotStore> _logger;
        
        public SnapshotStore(
            PSDatabaseContext dbContext,
            ILogger<SnapshotStore> logger)
        {
            _dbContext = dbContext;
            _logger = logger;
        }
        
        /// <summary>
        /// Finds the latest snapshot at or below maxVersion for a given aggregate and branch.
        /// </summary>
        public async Task<Snapshot> GetLatestSnapshotAsync(
            Guid aggregateId, 
            Guid branchId, 
            long maxVersion = long.MaxValue, 
            CancellationToken ct = default)
        {
            // Find the most recent snapshot that is ≤ maxVersion
            var snapshotEntity = await _dbContext.Snapshots
                .AsNoTracking() // Read-only optimization
                .Where(s => s.AggregateId == aggregateId && s.BranchId == branchId && s.Version <= maxVersion)
                .OrderByDescending(s => s.Version) // Most recent first
                .FirstOrDefaultAsync(ct);
            
            // For snapshots at versions 10 and 20, a maxVersion of 15 yields version 10 and the
            // default long.MaxValue yields 20. A maxVersion of 5 yields nothing, and the else
            // branch logs that.
            if (snapshotEntity != null)
            {
                _logger.LogDebug(
                    "Found snapshot for Aggregate {AggregateId}, Branch {BranchId} at Version {Version}",
                    aggregateId, branchId, snapshotEntity.Version);
            }
            else
            {
                _logger.LogDebug(
                    "No snapshot found for Aggregate {AggregateId}, Branch {BranchId} up to Version {MaxVersion}",
                    aggregateId, branchId, maxVersion);
            }
            
            // When nothing matched, MapToDomain passes the null through, so callers must handle a
            // null result.
            return MapToDomain(snapshotEntity);
        }
        
        /// <summary>
        /// Saves a new snapshot to the database (Add to context, no SaveChangesAsync)
        /// </summary>
        public async Task SaveSnapshotAsync(Snapshot snapshot, CancellationToken ct = default)
        {
            var db = _dbContext; // your DbContext
            var entity = MapToEntity(snapshot);

            // --- Avoid duplicate snapshot per version ---
            var exists = await db.Snapshots
                .AnyAsync(s => s.AggregateId == entity.AggregateId
                            && s.BranchId == entity.BranchId
                            && s.Version == entity.Version, ct);

            // An existing row with the same aggregate, branch and version ends the method quietly
            // after a warning. The returned task looks the same whether the snapshot was staged or
            // skipped.
            if (exists)
            {
                _logger.LogWarning(
                    "Snapshot for Aggregate {AggregateId}, Branch {BranchId}, Version {Version} already exists. Skipping save.",
                    entity.AggregateId, entity.BranchId, entity.Version);
                return;
            }

            // Just add, don’t save. The caller commits with SaveChangesAsync.
            await db.Snapshots.AddAsync(entity, ct);

            _logger.LogDebug(
                "Snapshot staged for Aggregate {A}, Branch {B}, v{V}",
                entity.AggregateId, entity.BranchId, entity.Version);
        }

        #region Mapper Methods

        /// <summary>
        /// Turning a null entity into null lets an empty lookup leave GetLatestSnapshotAsync as
        /// null instead of throwing.
        /// </summary>
        private Snapshot MapToDomain(SnapshotEntity entity)
        {
            if (entity == null)
            { return null; }

            return new Snapshot
            {
                AggregateId = entity.AggregateId,
                BranchId = entity.BranchId,
                Version = entity.Version,
                AggregateType = entity.AggregateType,
                Data = entity.Data,
                CreatedAt = entity.CreatedAt
            };
        }

        /// <summary>
        /// There is no null check, so a null snapshot throws here before the duplicate query runs.
        /// CreatedAt is copied, not set, so the caller supplies the timestamp.
        /// </summary>
        private SnapshotEntity MapToEntity(Snapshot snapshot)
        {
            return new SnapshotEntity
            {
                AggregateId = snapshot.AggregateId,
                BranchId = snapshot.BranchId,
                Version = snapshot.Version,
                AggregateType = snapshot.AggregateType,
                Data = snapshot.Data,
                CreatedAt = snapshot.CreatedAt
            };
        }
        #endregion
    }
}
