/*
 * Keeps the latest remote flags with their project id and ETag in one immutable snapshot, which
 * Set replaces whole through a volatile field; before any Set, every getter returns null.
 */
namespace WelveLia.Infrastructure.FeatureFlags;

public sealed class QcpFeatureFlagsCache : IRemoteFeatureFlagSource
{
    private volatile Snapshot? _snapshot;

    public string? ETag => _snapshot?.ETag;
    public int? ProjectId => _snapshot?.ProjectId;

    public IReadOnlyDictionary<string, bool>? GetOverrides() => _snapshot?.Flags;

    public void Set(int projectId, IReadOnlyDictionary<string, bool> flags, string etag)
    {
        _snapshot = new Snapshot(projectId, flags, etag);
    }

    private sealed record Snapshot(int ProjectId, IReadOnlyDictionary<string, bool> Flags, string ETag);
}
