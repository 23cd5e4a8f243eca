/*
 * Stores one staged event row of an ingestion job: case id, activity, start and optional end time,
 * resource and attribute JSON, tied to its job through JobId.
 */
namespace WelveLia.AI.Persistence.Entities;

/// Single ingestion event. Staging-structure matching EventLogRow.
public class IngestionEvent
{
    public long Id { get; set; }
    public Guid JobId { get; set; }
    public string CaseId { get; set; } = "";
    public string Activity { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public DateTime? EndTimestamp { get; set; }
    public string? Resource { get; set; }
    public string? AttributesJson { get; set; }
    /// <summary>
    /// Sequence number of the upload batch that delivered this row; the owning job records its own
    /// LastBatchSeq and BatchesReceived.
    /// </summary>
    public int BatchSeq { get; set; }

    public IngestionJob Job { get; set; } = null!;
}
