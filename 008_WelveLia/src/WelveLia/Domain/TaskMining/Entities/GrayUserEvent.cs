/*
 * Holds one captured user event: its type and time, the process, window and UI control involved,
 * the control's XPath and its X/Y coordinates. Several fields have a Raw twin next to the plain
 * value. MetadataId and UserTaskRecordId are integer links to other records.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.TaskMining.Entities;

public class GrayUserEvent
{
    public Guid Id { get; set; }
    public EventType EventType { get; set; }
    public DateTime EventTime { get; set; }
    public string? ProcessName { get; set; }
    public string? ProcessNameRaw { get; set; }
    public string? WindowTitle { get; set; }
    public string? ControlType { get; set; }
    public string? ControlTypeRaw { get; set; }
    public string? ControlContent { get; set; }
    public string? ControlContentRaw { get; set; }
    public string XPath { get; set; }
    public int X { get; set; }
    public int Y { get; set; }

    public int MetadataId { get; set; }

    public int UserTaskRecordId { get; set; }
    public string? EventMask { get; set; }
}
