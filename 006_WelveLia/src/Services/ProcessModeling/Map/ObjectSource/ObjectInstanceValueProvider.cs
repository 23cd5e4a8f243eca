/*
 * Resolves per-node object instance values for a map branch, choosing between a frozen snapshot
 * and live resolution. It first looks up whether the branch has a published version. If it has
 * none, the request goes to the injected live resolver. If it has one, the stored snapshot rows
 * for that version number are read and converted into the same resolution shape, so callers get
 * one result type either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models.Properties;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.ProcessModeling.Map.ObjectSource;

public sealed class ObjectInstanceValueProvider : IObjectInstanceValueProvider, IScopedService
{
    private readonly PSDatabaseContext _db;
    private readonly IObjectSourcePropertyResolver _liveResolver;

    public ObjectInstanceValueProvider(
        PSDatabaseContext db,
        IObjectSourcePropertyResolver liveResolver)
    {
        _db = db;
        _liveResolver = liveResolver;
    }

    public async Task<IReadOnlyDictionary<Guid, ObjectInstanceResolution>> GetAsync(
        Guid mapId,
        Guid branchId,
        IReadOnlyCollection<Guid> nodeIds,
        CancellationToken cancellationToken = default)
    {
        // Returns early with an empty map, so neither the published-version query nor the resolver
        // runs.
        if (nodeIds.Count == 0)
        {
            return new Dictionary<Guid, ObjectInstanceResolution>();
        }

        var publishedVersionNumber = await GetPublishedVersionNumberAsync(mapId, branchId, cancellationToken);
        // Any published version, even one, means live data is bypassed for this branch.
        return publishedVersionNumber is null
            ? await _liveResolver.ResolveAsync(mapId, branchId, nodeIds, cancellationToken)
            : await ReadSnapshotAsync(mapId, publishedVersionNumber.Value, nodeIds, cancellationToken);
    }

    private async Task<int?> GetPublishedVersionNumberAsync(
        Guid mapId,
        Guid branchId,
        CancellationToken cancellationToken)
    {
        return await _db.PublishedVersions
            .AsNoTracking()
            .Where(version => version.MapId == mapId && version.SourceBranchId == branchId)
            .Select(version => (int?)version.PublishedVersionNumber)
            .FirstOrDefaultAsync(cancellationToken);
    }

    private async Task<IReadOnlyDictionary<Guid, ObjectInstanceResolution>> ReadSnapshotAsync(
        Guid mapId,
        int publishedVersionNumber,
        IReadOnlyCollection<Guid> nodeIds,
        CancellationToken cancellationToken)
    {
        var snapshots = await _db.ProductObjectInstanceSnapshots
            .AsNoTracking()
            .Where(snapshot =>
                snapshot.MapId == mapId &&
                snapshot.PublishedVersionNumber == publishedVersionNumber &&
                nodeIds.Contains(snapshot.NodeId))
            .ToListAsync(cancellationToken);

        // ToDictionary throws if two snapshot rows share a NodeId for this map and version.
        return snapshots.ToDictionary(snapshot => snapshot.NodeId, ToResolution);
    }

    private static ObjectInstanceResolution ToResolution(ProductObjectInstanceSnapshot snapshot)
    {
        return new ObjectInstanceResolution(
            snapshot.NodeId,
            snapshot.DataSetId,
            snapshot.RowKey,
            snapshot.Name,
            snapshot.IsRowMissing,
            snapshot.PropertyValues
                .Select(value => new ObjectInstancePropertyValue(
                    value.PropertyTemplateId,
                    value.Value,
                    value.State))
                .ToList());
    }
}
