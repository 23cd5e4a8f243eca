/*
 * Record holding three string lists offered as schedule filter choices.
 */
namespace WelveLia.ViewModels.TaskRecorder;

public sealed record ScheduleFilterOptionsDto(
    List<string> TimeZones,
    List<string> WorkTimes,
    List<string> BreakTimes);
