using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.EventSourcing.Versioning;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Domain.ProcessModeling.Events;

namespace WelveLia.Infrastructure.EventSourcing;

/// <summary>
/// Manages persistence of PublishedVersion entities using the main application DbContext (PSDatabaseContext).
/// Handles tracking and updating the link between specific branch versions and their corresponding 
/// sequential SpecializedMain stream versions.
/// </summary>
public class PublishedVersionRepository : IPublishedVersionRepository
{
    private readonly PSDatabaseContext _context;
    private readonly ILogger<PublishedVersionRepository> _logger;

    public PublishedVersionRepository(PSDatabaseContext context, ILogger<PublishedVersionRepository> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Retrieves the full history of published versions for map ordered by version number descending.
    /// </summary>
    /// <param name="mapId">The unique identifier of the map to retrieve versions for.</param>
    /// <param name="ct">Cancellation token for the asynchronous operation.</param>
    /// <returns>A list of published version entries.</returns>
    public async Task<IEnumerable<PublishedVersionDto>> GetPublishedVersionsAsync(Guid mapId, CancellationToken ct = default)
    {
        // Newest first. Entities are untracked, so the result is read-only.
        return await _context.PublishedVersions
            .AsNoTracking()
            .Where(pv => pv.MapId == mapId)
            .OrderByDescending(pv => pv.PublishedVersionNumber)
            .Select(pv => new PublishedVersionDto {
                BranchId = pv.SourceBranchId,
                VersionNumber = pv.PublishedVersionNumber,
                Timestamp = pv.Timestamp,
                SourceBranchId = pv.SourceBranchId
            })
            .ToListAsync(ct);
    }

    /// <summary>
    /// Retrieves the published version of a specific map using its sequential version number.
    /// </summary>
    /// <param name="mapId">The unique identifier of the map to retrieve versions for.</param>
    /// <param name="publishedVersionNumber">The sequential version number to look up (e.g., 1, 2, 3).</param>
    /// <param name="ct">Cancellation token for the asynchronous operation.</param>
    /// <returns>The matching PublishedVersionEntity, or null if not found.</returns>
    public async Task<PublishedVersionEntity?> GetByPublishedVersionNumberAsync(
        Guid mapId, 
        int publishedVersionNumber, 
        CancellationToken ct = default)
    {
        // Returns null when absent. The result is untracked, so edits are not saved unless it is
        // attached again.
        return await _context.PublishedVersions
            .AsNoTracking()
            .FirstOrDefaultAsync(pv => pv.MapId == mapId && pv.PublishedVersionNumber == publishedVersionNumber, ct);
    }

    /// <summary>
    /// Retrieves the latest sequential version number for published versions a specific map.
    /// </summary>
    /// <param name="mapId">The unique identifier of the map to retrieve the version number for.</param>
    /// <param name="ct">Cancellation token for the asynchronous operation.</param>
    /// <returns>The latest sequential version number, or 0 if no entries exist for the map.</returns>
    public async Task<int> GetLatestPublishedVersionNumberAsync(Guid mapId, CancellationToken ct = default)
    {
        // When the map has no rows, FirstOrDefaultAsync yields 0, not null.
        return await _context.PublishedVersions
            .AsNoTracking()
            .Where(pv => pv.MapId == mapId)
            .OrderByDescending(pv => pv.PublishedVersionNumber)
            .Select(pv => pv.PublishedVersionNumber)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Adds a new published version entity to the database context.
    /// The caller is responsible for calling SaveChangesAsync.
    /// </summary>
    /// <param name="entity">The entity to stage for addition.</param>
    /// <param name="ct">Cancellation token for the asynchronous operation.</param>
    public async Task AddAsync(PublishedVersionEntity entity, CancellationToken ct = default)
    {
        // Staged only; nothing is written until the caller saves.
        await _context.PublishedVersions.AddAsync(entity, ct);
        _logger.LogDebug("Staged PublishedVersion {V} for Map {M}", entity.PublishedVersionNumber, entity.MapId);
    }

    /// <summary>
    /// Retrieves the PublishedVersionEntity corresponding to a specific branch version.
    /// </summary>
    /// <param name="mapId">The unique identifier of the map.</param>
    /// <param name="sourceBranchId">The unique identifier of the source branch.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The matching PublishedVersionEntity, or null if not found.</returns>
    public async Task<PublishedVersionEntity?> GetBySourceBranchIdAsync(
        Guid mapId, 
        Guid sourceBranchId, 
        CancellationToken ct = default)
    {
        // Untracked, and null when no row matches.
        return await _context.PublishedVersions
            .AsNoTracking()
            .FirstOrDefaultAsync(pv => pv.MapId == mapId && pv.SourceBranchId == sourceBranchId, ct);
    }

    /// <summary>
    /// Creates a new PublishedVersionEntity record linking a specific branch version 
    /// to its corresponding sequential SpecializedMain stream version.
    /// The caller is responsible for calling SaveChangesAsync.
    /// </summary>
    public async Task<PublishedVersionEntity> RecordPublishedVersionAsync(
        Guid mapId, 
        long streamVersion, 
        DateTimeOffset timestamp, 
        Guid userId,
        Guid branchId,
        bool isApproved = false,
        CancellationToken ct = default)
    {
        // This queries the database only, so versions staged but not yet saved in this context are
        // not seen. Save between two records for the same map, or both get the same number.
        var latestPublishedVersion = await _context.PublishedVersions
            .Where(pv => pv.MapId == mapId)
            .OrderByDescending(pv => pv.PublishedVersionNumber)
            .Select(pv => pv.PublishedVersionNumber)
            .FirstOrDefaultAsync(ct);

        // With a latest of 3 this gives 4; with no rows, 0 gives 1. The new entity sets
        // PublishedAt to null when isApproved is true and to timestamp otherwise.
        int nextVersion = latestPublishedVersion + 1;

        // Create the link
        var publishedVersion = new PublishedVersionEntity
        {
            Id = Guid.NewGuid(),
            MapId = mapId,
            PublishedVersionNumber = nextVersion,
            MainStreamVersion = streamVersion,
            Timestamp = timestamp,
            UserId = userId,
            SourceBranchId = branchId,
            IsApproved = isApproved,
            PublishedAt = isApproved ? null : timestamp
        };

        // The Id is generated here, so it is known before saving. Saving is left to the caller.
        await _context.PublishedVersions.AddAsync(publishedVersion, ct);

        _logger.LogInformation(
            "Staged new Published Version {PublishedVersionNumber} for Map {MapId} at StreamVersion {StreamVersion}.",
            publishedVersion.PublishedVersionNumber, mapId, publishedVersion.MainStreamVersion);

        return publishedVersion;
    }
}
