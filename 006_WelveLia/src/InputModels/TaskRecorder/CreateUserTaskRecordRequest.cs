/*
 * Describes one recorded time span from StartTime to EndTime, with an optional series id,
 * synchronisation data, metadata and user events.
 */
#region

using WelveLia.Domain.TaskRecorder.Entities;

#endregion

namespace WelveLia.InputModels.TaskRecorder;

public class CreateUserTaskRecordRequest
{
    public int Id { get; set; }
    public int? TaskRecordSeriesId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public bool IsGrayRecord { get; set; }
    public Guid? SynchronisationId { get; set; }
    public TimeSpan? SynchronisationTimeCompensation { get; set; }
    /// <summary>
    /// Both collections may arrive null rather than empty.
    /// </summary>
    public ICollection<MetadataDimensional>? RecordMetadata { get; set; }
    public ICollection<UserEventRequest>? UserEvents { get; set; }
}
