using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Operation that keeps infrequently-changed process properties on a separate
/// media while a process is being edited. Each freeze writes a JSON snapshot plus
/// a hashes-only sidecar — optimized for dirty tracker.
/// </summary>
public interface IMapPropertyFreezeService
{
    /// <summary>
    /// Serializes the branch's properties for the given map (and its descendants) into
    /// per-aggregate JSON blobs and stores them in the PropertyStorage.
    /// </summary>
    Task FreezeAsync(Guid aggregateId, Guid branchId, Guid userId, CancellationToken ct = default);
}
