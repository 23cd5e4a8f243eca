/*
 * A recorded session with an optional series link, an optional synchronisation id, metadata, and
 * its user events. Each event carries its type, time, process, window and control details, an
 * optional screenshot, coordinates, and a rating.
 */
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Shared.Enums;
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.TaskRecorder;

public class UserTaskRecordViewModel
{
    public int Id { get; set; }
    /// <summary>
    /// Nullable, so a record need not belong to any series.
    /// </summary>
    public int? TaskRecordSeriesId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public Guid? SynchronisationId { get; set; }
    public ICollection<MetadataDimensional> RecordMetadata { get; set; }
    public ICollection<UserEventViewModel> UserEvents { get; set; }
}

public class UserEventViewModel
{
    public int Id { get; set; }
    public EventType EventType { get; set; }
    public DateTime EventTime { get; set; }
    public string ProcessName { get; set; }
    public string WindowTitle { get; set; }
    public string ControlType { get; set; }
    public string ControlContent { get; set; }
    public Guid? ScreenshotId { get; set; }
    /// <summary>
    /// X and Y start at zero, the same as the int default, so an event without coordinates reports
    /// 0,0.
    /// </summary>
    public int X { get; set; } = 0;
    public int Y { get; set; } = 0;
    public MetadataDimensional MetadataDimensional { get; set; }
    public EventRatingType EventRating { get; set; }
}
