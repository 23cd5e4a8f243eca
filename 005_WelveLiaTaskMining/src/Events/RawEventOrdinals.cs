using System.Data;

namespace WelveLia.TaskMining.Events;

/// <summary>
/// Ordinals resolved once per ClickHouse result set for every column the event read
/// path consumes, so each row is read by position instead of by name.
/// </summary>
public readonly record struct RawEventOrdinals(
    int EventType,
    int EventTime,
    int ProcessName,
    int WindowTitle,
    int ControlType,
    int ControlContent,
    int XPath,
    int UserTaskRecordId)
{
    /// <summary>
    /// Resolves all eight ordinals in one pass. Name lookup is the record's own
    /// <c>GetOrdinal(string)</c>, paid exactly once per result set instead of once per cell.
    /// </summary>
    public static RawEventOrdinals Resolve(IDataRecord record) => new(
        EventType: record.GetOrdinal(nameof(EventType)),
        EventTime: record.GetOrdinal(nameof(EventTime)),
        ProcessName: record.GetOrdinal(nameof(ProcessName)),
        WindowTitle: record.GetOrdinal(nameof(WindowTitle)),
        ControlType: record.GetOrdinal(nameof(ControlType)),
        ControlContent: record.GetOrdinal(nameof(ControlContent)),
        XPath: record.GetOrdinal(nameof(XPath)),
        UserTaskRecordId: record.GetOrdinal(nameof(UserTaskRecordId)));
}
