/*
 * Records one absence period for a task recorder: its type, start and end, an optional name, a
 * productive flag and optional recurrence. Id and CreatedAt are fixed when the object is
 * constructed, CreatedAt from the UTC clock. ExternalUid and Sequence are optional nullable
 * values.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.TaskRecorder.Enums;

namespace WelveLia.Domain.TaskRecorder.Entities.Calendar;

public class TaskRecorderAbsence
{
    [Key]
    public Guid Id { get; } = Guid.NewGuid();
    
    public string? ExternalUid { get; set; }
    public int? Sequence { get; set; }
    
    public int TaskRecorderId { get; set; }
    public TaskRecorder TaskRecorder { get; set; }
    
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    
    public AbsenceType AbsenceType { get; set; }
    
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    
    public string? Name { get; set; }
    
    public bool IsProductive { get; set; }
    
    public bool IsRecurring { get; set; }
    public string? RecurrenceRule { get; set; }
}
