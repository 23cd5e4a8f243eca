/*
 * Domain event describing a dataset change: its type, changed rows as name-value maps, old primary
 * keys, record ids, and a user id.
 */
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.TaskRecorder.Enums;

namespace WelveLia.Domain.TaskRecorder.Events;

public class OhsUpdatedEvent : DomainEvent
{
    public Guid DatasetId { get; set; }
    public OhsEventType OhsEventType { get; set; }
    public List<Dictionary<string, object>> RowsData { get; set; }
    public List<Dictionary<string, string>> OldPrimaryKeys { get; set; }
    public List<Dictionary<string, string>> RecordIds { get; set; }
    public Guid UserId { get; set; }
}
