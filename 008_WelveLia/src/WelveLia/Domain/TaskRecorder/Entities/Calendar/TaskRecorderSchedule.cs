/*
 * Describes a task recorder's working calendar from ValidFrom to an optional ValidTo. It holds
 * optional work and break hours as times of day and an array of weekdays treated as weekends. Id
 * and CreatedAt are set at construction.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities.Calendar;

public class TaskRecorderSchedule
{
    [Key]
    public Guid Id { get; } = Guid.NewGuid();
    
    public int TaskRecorderId { get; set; }
    public TaskRecorder TaskRecorder { get; set; }
    
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    
    public DateOnly ValidFrom { get; set; }
    public DateOnly? ValidTo { get; set; }

    public TimeOnly? WorkStart { get; set; }
    public TimeOnly? WorkEnd { get; set; }

    public TimeOnly? BreakStart { get; set; }
    public TimeOnly? BreakEnd { get; set; }

    public DayOfWeek[] Weekends { get; set; }
}
