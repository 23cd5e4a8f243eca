using WelveLia.Domain.ProcessModeling.Entities.Map;

namespace WelveLia.Domain.ProcessModeling.Events;

/// <summary>
/// Records one publish of a draft into the main stream. PublishedVersionNumber counts publishes per
/// map, while MainStreamVersion is a main-stream event version. Example: the third publish, made
/// when main is at version 42, has PublishedVersionNumber 3 and MainStreamVersion 42. Timestamp
/// marks creation; PublishedAt is the separate approval time and may be null.
/// </summary>
public class PublishedVersionEntity
{
    /// <summary>
    /// Primary key for this published version record.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Map this version belongs to.
    /// </summary>
    public Guid MapId { get; set; }

    /// <summary>
    /// Navigation property to the Map.
    /// </summary>
    public virtual Entities.Map.Map Map { get; set; } = null!;

    /// <summary>
    /// The sequential version number of this publish event for the given map.
    /// Version 1, 2, 3, etc.
    /// </summary>
    public int PublishedVersionNumber { get; set; }

    /// <summary>
    /// Main stream version number when this publish happened.
    /// This is the position in the main event stream where the draft was merged back.
    /// Used to query events: main WHERE version <= MainStreamVersion (filter out future main changes).
    /// </summary>
    public long MainStreamVersion { get; set; }

    /// <summary>
    /// Timestamp when the version was created.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; }

    /// <summary>
    /// User who created this version.
    /// </summary>
    public Guid? UserId { get; set; }

    /// <summary>
    /// Branch that was published (draft that was merged to main).
    /// </summary>
    public Guid SourceBranchId { get; set; }

    /// <summary>
    /// Navigation property to the source branch.
    /// </summary>
    public virtual BranchInfoEntity? SourceBranch { get; set; }

    /// <summary>
    /// Whether this version has been approved.
    /// </summary>
    public bool IsApproved { get; set; }

    /// <summary>
    /// Timestamp when it was approved.
    /// </summary>
    public DateTimeOffset? PublishedAt { get; set; }
}
