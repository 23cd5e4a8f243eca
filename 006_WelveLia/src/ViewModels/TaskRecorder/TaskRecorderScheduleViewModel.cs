/*
 * Schedule view of a recorder, with work and break times kept as plain strings, weekend days, four
 * separate lists of absence periods, and linked monitors nested as the same type. AbsencePeriodDto
 * is the immutable record shared by all four absence lists.
 */
using System.Text.Json.Serialization;
using WelveLia.Common.Converters;
using Swashbuckle.AspNetCore.Annotations;

namespace WelveLia.ViewModels.TaskRecorder;

public class TaskRecorderScheduleViewModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Department { get; set; }
    public string Position { get; set; }
    public string RecorderTimeZone { get; set; }
    public string WorkStart { get; set; }
    public string WorkEnd { get; set; }
    public string BreakStart { get; set; }
    public string BreakEnd { get; set; }

    /// <summary>
    /// Weekend days go through DayOfWeekArrayConverter instead of the serializer's default enum
    /// handling.
    /// </summary>
    [JsonConverter(typeof(DayOfWeekArrayConverter))]
    public DayOfWeek[] WeekendDays { get; set; }
    public List<AbsencePeriodDto> Vacations { get; set; }
    public List<AbsencePeriodDto> OtherAbsences { get; set; }
    public List<AbsencePeriodDto> ExternalAbsences { get; set; }
    public List<AbsencePeriodDto> ExternalRecurringAbsences { get; set; }
    /// <summary>
    /// Self-referencing, so a schedule can carry its linked monitors' schedules as nested objects.
    /// </summary>
    public List<TaskRecorderScheduleViewModel> LinkedMonitors { get; set; }
    public int? LinkedToRecorderId { get; set; }
    public string ExternalCalendarUrl { get; set; }
}

/// <summary>
/// RecurrenceRule is optional and defaults to null.
/// </summary>
public record AbsencePeriodDto(
    Guid Id,
    DateTime Start,
    DateTime End,
    string Name,
    bool IsProductive,
    string RecurrenceRule = null);
