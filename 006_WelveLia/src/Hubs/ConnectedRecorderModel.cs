/*
 * Snapshot of a connected recorder; as a record, instances with equal property values compare
 * equal.
 */
namespace WelveLia.Hubs;

public record ConnectedRecorderModel 
{
    public int RecorderId { get; set; }

    public Guid? LinkedToRecorderId { get; set; }

    public RecorderState RecorderState { get; set; }

    public int? SeriesId { get; set; }

    public Guid? SynchronisationId { get; set; }
}
