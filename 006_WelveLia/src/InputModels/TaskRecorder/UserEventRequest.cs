/*
 * One captured user event: its type and time, process, window and control details, plus an
 * optional screenshot id, coordinates, XPath, and nullable links to a task record and metadata.
 */
namespace WelveLia.InputModels.TaskRecorder;

using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Shared.Enums;

public class UserEventRequest
{
    public EventType EventType { get; set; }

    public DateTime EventTime { get; set; }

    public string ProcessName { get; set; }

    public string WindowTitle { get; set; }

    public string ControlType { get; set; }

    public string ControlContent { get; set; }

    public Guid? ScreenshotId { get; set; }

    public string AdditionalInfo { get; set; }

    public int? X { get; set; }

    public int? Y { get; set; }

    public string XPath { get; set; }

    public int? UserTaskRecordId { get; set; }

    public int? MetadataId { get; set; }

    /// <summary>
    /// Unlike the other members, this one holds a domain entity next to its MetadataId key rather
    /// than plain values.
    /// </summary>
    public virtual MetadataDimensional MetadataDimensional { get; set; }
}
