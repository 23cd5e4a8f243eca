/*
 * Holds the result of a hot-layer sync: the events after a position, an optional snapshot, the
 * current version and the position to resume from. The parameterless constructor leaves Success
 * false, for responses that are filled field by field, while the full constructor marks the
 * response as successful.
 */
using WelveLia.Domain.ProcessModeling.Events;

namespace WelveLia.ViewModels.ActionHub;

public class HotLayerSyncResponse
{
    public HotLayerSyncResponse() { }

    public HotLayerSyncResponse(IEnumerable<HotLayerEventDto> Events, bool IsFullSync, long CurrentVersion, string NewPosition, HotLayerSnapshotDto? Snapshot)
    {
        Success = true;
        // ToList gives the response its own list instead of holding on to the incoming sequence.
        this.Events = Events.ToList();
        this.IsFullSync = IsFullSync;
        this.CurrentVersion = CurrentVersion;
        // NewPosition and LastPosition start out equal here, and only later setters can make them
        // differ.
        this.NewPosition = LastPosition = NewPosition;
        this.Snapshot = Snapshot;
    }

    public bool IsFullSync { get; set; }
    public string? NewPosition { get; set; }
    public HotLayerSnapshotDto? Snapshot { get; set; }
    public bool Success { get; set; }
    public long CurrentVersion { get; set; }
    public string? LastPosition { get; set; }
    public List<HotLayerEventDto> Events { get; set; } = new();
    public bool RequiresFullReload { get; set; }
    public string? Error { get; set; }
}

public class HotLayerEventDto
{
    public string Position { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public DomainEvent? EventData { get; set; }
    public DateTimeOffset Timestamp { get; set; }
}

public class HotLayerSnapshotDto
{
    public string? Position { get; set; }
    public long Version { get; set; }
    public DateTimeOffset? LastModifiedAt { get; set; }
    public int CommandCount { get; set; }
    public List<HotLayerEventDto> StoredEvents { get; set; } = new();
}
