/*
 * Carries the distinct time zones and the formatted work and break pairs offered as schedule
 * filters.
 */
namespace WelveLia.ViewModels.TaskRecorder;

public record ScheduleFilterOptionsDto(List<string> TimeZones, List<string> WorkTimes, List<string> BreakTimes);
