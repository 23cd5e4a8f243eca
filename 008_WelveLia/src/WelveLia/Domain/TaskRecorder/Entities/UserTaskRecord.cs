using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Domain.TaskRecorder.Entities;

/// <summary>
/// Class for UserTaskRecord table
/// The class stands for the single record in TaskRecordSeries
/// It is a single record, that has been made by single user
/// </summary>
public class UserTaskRecord
{
    /// <summary>
    /// UserTaskRecord identifier
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Identifier of overall task record series
    /// </summary>
    public int? TaskRecordSeriesId { get; set; }
    
    /// <summary>
    /// OverallTaskRecordSeries this record belongs to
    /// </summary>
    public TaskRecordSeries RecordSeries { get; set; }
    
    /// <summary>
    /// Wheter the record is gray or white
    /// White - all record field have been filled by user
    /// Gray - the record have NULL fields
    /// </summary>
    public bool IsGrayRecord { get; set; }
    
    /// <summary>
    /// Is record enriched or not
    /// True - the record has XPath for each event
    /// False - the record has NO XPath for each event
    /// </summary>
    public bool IsEnrich { get; set; }
    
    /// <summary>
    /// Time, when the record has been started
    /// </summary>
    public DateTime StartTime { get; set; }
    
    /// <summary>
    /// Time, when the record has been ended
    /// </summary>
    public DateTime EndTime { get; set; }

    /// <summary>
    /// When Gray and White events are merged
    /// A unique uid stored for both events
    /// </summary>
    public Guid? SynchronisationId { get; set; }

    /// <summary>
    /// Not initialised, and neither is UserEvents, so both are null until assigned or loaded. A
    /// record built in code needs a null check before either is iterated.
    /// </summary>
    public ICollection<MetadataDimensional> RecordMetadata { get; set; }
    
    /// <summary>
    /// Set of events, that belong to this record
    /// </summary>
    public ICollection<UserEvent> UserEvents { get; set; }
}
