/*
 * Finds the object-instance nodes in a branch's MapProjection and resolves their current values
 * through the live resolver. It then replaces every stored snapshot row for the map and published
 * version with one row per resolved instance. The removals and inserts go through the shared
 * context and are written by a single SaveChangesAsync. The resolved dictionary is returned, so
 * callers can use the same values that were stored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models.Properties;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.ProcessModeling.Map.ObjectSource;

/// <summary>
/// Captures object-instance values used by a publish/update operation.
/// The MapProjection branch is the input; ProductObjectInstanceSnapshot is the output.
/// </summary>
public sealed class ObjectInstanceSnapshotWriter(
    PSDatabaseContext db,
    IObjectSourcePropertyResolver liveResolver,
    ILogger<ObjectInstanceSnapshotWriter> logger
) : IObjectInstanceSnapshotWriter, IScopedService
{
    /// <summary>
    /// Returns the resolver's result, or an empty dictionary when the branch has no instance nodes.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, ObjectInstanceResolution>> WriteAsync(
        Guid mapId,
        int publishedVersionNumber,
        Guid sourceBranchId,
        CancellationToken cancellationToken = default
    )
    {
        List<Guid> instanceNodeIds = await LoadInstanceNodeIdsAsync(
            mapId,
            sourceBranchId,
            cancellationToken
        );
        // When there are no instance nodes, nothing is resolved or deleted, and existing snapshots
        // for this version stay as they are.
        if (instanceNodeIds.Count == 0)
        {
            return new Dictionary<Guid, ObjectInstanceResolution>();
        }

        IReadOnlyDictionary<Guid, ObjectInstanceResolution> instances =
            await liveResolver.ResolveAsync(
                mapId,
                sourceBranchId,
                instanceNodeIds,
                cancellationToken
            );
        // An empty resolution also returns before any database change, so earlier snapshots for
        // this version remain.
        if (instances.Count == 0)
        {
            return instances;
        }

        // Every row for the map and version is selected whatever branch produced it, so this run
        // replaces the whole set for that version.
        List<ProductObjectInstanceSnapshot> existing = await db
            .ProductObjectInstanceSnapshots.Where(snapshot =>
                snapshot.MapId == mapId
                && snapshot.PublishedVersionNumber == publishedVersionNumber
            )
            .ToListAsync(cancellationToken);
        // The deletions are only tracked here; they are written together with the inserts at
        // SaveChangesAsync.
        db.ProductObjectInstanceSnapshots.RemoveRange(existing);

        // One timestamp is shared by all rows written in this run.
        DateTimeOffset snapshotCreatedAt = DateTimeOffset.UtcNow;
        // All properties are stored together with their State, including those marked
        // ColumnMissing that SourceOwnedProperties would skip.
        db.ProductObjectInstanceSnapshots.AddRange(
            instances.Values.Select(instance => new ProductObjectInstanceSnapshot
            {
                Id = Guid.NewGuid(),
                MapId = mapId,
                PublishedVersionNumber = publishedVersionNumber,
                NodeId = instance.NodeId,
                DataSetId = instance.DataSetId,
                RowKey = instance.RowKey,
                Name = instance.Name,
                IsRowMissing = instance.IsRowMissing,
                SnapshotCreatedAt = snapshotCreatedAt,
                PropertyValues = instance
                    .Properties.Select(value => new ProductObjectInstancePropertyValue
                    {
                        PropertyTemplateId = value.PropertyTemplateId,
                        Value = value.Value,
                        State = value.State
                    })
                    .ToList()
            })
        );
        // If saving throws, the exception reaches the caller and neither the log entry nor the
        // return value is produced.
        await db.SaveChangesAsync(cancellationToken);

        logger.LogInformation(
            "Captured {Count} object instances for Map {MapId}, Version {PublishedVersionNumber}",
            instances.Count,
            mapId,
            publishedVersionNumber
        );

        return instances;
    }

    /// <summary>
    /// Returns the ids of projection nodes whose Data has IsObjectInstance set, or an empty list
    /// when no projection exists for the map and branch.
    /// </summary>
    private async Task<List<Guid>> LoadInstanceNodeIdsAsync(
        Guid mapId,
        Guid branchId,
        CancellationToken cancellationToken
    )
    {
        var projection = await db
            .MapProjections.GetByMapAndBranchAsync(mapId, branchId, cancellationToken);
        if (projection is null)
        {
            // The warning explains why the run writes nothing, since the empty list leads
            // WriteAsync to return early.
            logger.LogWarning(
                "MapProjection not found for Map {MapId}, Branch {BranchId}. Object instances will not be captured.",
                mapId,
                branchId
            );
            return [];
        }

        // Nodes with null Data are skipped rather than dereferenced.
        return projection
            .Nodes.Where(node => node.Data != null && node.Data.IsObjectInstance)
            .Select(node => node.Id)
            .ToList();
    }
}
