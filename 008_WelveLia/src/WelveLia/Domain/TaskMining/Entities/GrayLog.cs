/*
 * Groups gray user events and dimensional record metadata for one time window, linked to the
 * integer id of its source log.
 */
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Domain.TaskMining.Entities;

public class GrayLog
{
    public Guid Id { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public List<MetadataDimensional> RecordMetadata { get; set; }
    public List<GrayUserEvent> UserEvents { get; set; }
    public int SourceLogId { get; set; }
}
