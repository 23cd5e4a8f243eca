using System;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Service for calculating fork preview data (description generation and conflict detection)
/// </summary>
public interface ICalculateForkDataService
{
    /// <summary>
    /// Calculates fork preview data without applying changes
    /// </summary>
    Task<(ForkBranchPreviewDto Preview, ForkBranchContext Context)> CalculateForkDataAsync(
        Guid mapId,
        Guid parentBranchId,
        Guid userId,
        CancellationToken cancellationToken);

    /// <summary>
    /// The user id is part of the key, so two users forking the same map and parent branch get
    /// separate cache entries.
    /// </summary>
    string BuildForkCacheKey(Guid userId, Guid mapId, Guid parentBranchId);

    /// <summary>
    /// Init-only, so the TTL is fixed once the service is constructed.
    /// </summary>
    TimeSpan ForkOperationTtl { get; init; }
}
