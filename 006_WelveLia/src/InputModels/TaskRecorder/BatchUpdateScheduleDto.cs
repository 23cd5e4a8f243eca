/*
 * Carries one schedule change for several recorders: work and break times, weekend days, absences
 * to save and absence ids to delete.
 */
#region

using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using WelveLia.Common.Converters;

#endregion

namespace WelveLia.InputModels.TaskRecorder;

/// <summary>
/// Only RecorderIds is required; WeekendDays goes through DayOfWeekArrayConverter in JSON.
/// </summary>
public record
    BatchUpdateScheduleDto(
        [property: Required] List<int> RecorderIds,
        DateTime? WorkStart,
        DateTime? WorkEnd,
        DateTime? BreakStart,
        DateTime? BreakEnd,
        [property: JsonConverter(typeof(DayOfWeekArrayConverter))]
        DayOfWeek[]? WeekendDays,
        List<AbsenceDto>? Vacations,
        List<AbsenceDto>? OtherAbsences,
        List<Guid>? DeletedAbsenceIds);

public record AbsenceDto(Guid? Id, DateTime Start, DateTime End, string Name, bool IsProductive);
